/*
 * Holds a receipt view model for a headerless dialog whose OK command only closes it.
 */
using VELVARIA.Helpers.Commands;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    public class ReceiptShowQRViewModel : DialogViewModelBase
    {
        public ReceiptShowQRViewModel(ReceiptViewModel vm) : base()
        {
            HasHeader = false;
            ReceiptVM = vm;
        }

        public ICommand OkCommand
        {
            get
            {
                // A new command object is built on every read, and its can-execute check always
                // returns true.
                return new Helpers.Commands.RelayCommand((p) =>
                {
                    return true;
                }, CloseDialog);
            }
        }

        public ReceiptViewModel ReceiptVM { get; }

        private void CloseDialog()
        {
            Close();
        }
    }
}
