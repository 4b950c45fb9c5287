/*
 * Keeps a single status message and whether its popup is open: UpdateInfo replaces the text and
 * opens the popup, while ShowPopupCommand flips the open state each time it runs.
 */
using VELVARIA.Helpers.Commands;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Common
{
    public class InfoMessageViewModel : ViewModelBase
    {

        private bool isMessageOpen;
        /// <summary>
        /// Default text shown until UpdateInfo supplies a message.
        /// </summary>
        private string message = "Повідомлення відсутні";

        public InfoMessageViewModel()
        {
            ShowPopupCommand = new RelayCommand(ShowPopup);
        }

        public void UpdateInfo(string message)
        {
            Message = message;
            IsMessageOpen = true;
        }

        public ICommand ShowPopupCommand { get; }

        private void ShowPopup()
        {
            IsMessageOpen = !isMessageOpen;
        }

        public string Message { get => message; set => SetField(ref message, value); }

        public bool IsMessageOpen { get => isMessageOpen; set => SetField(ref isMessageOpen, value); }
    }
}
