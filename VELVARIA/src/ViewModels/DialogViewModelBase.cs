/*
 * Base for dialog view models. It supplies OK and Cancel commands and raises RequestCloseDialog
 * with a true or false result, which the view uses to close. Derived classes supply behaviour by
 * setting okAction, okActionAsync or cancelAction, and by overriding ValidateForm,
 * OkCommandEnabled or CancelCommandEnabled. OK validates first and then runs the async action if
 * it is set, otherwise the sync one, closing with true on success. Cancel runs cancelAction and
 * then closes with false.
 */
using VELVARIA.Core.Utils;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    public class DialogViewModelBase : ViewModelBase, IDialogResultVMHelper
    {
        public bool HasHeader { get; set; } = true;
        public bool HasTopAndBottomImage { get; set; } = true;

        protected virtual bool CancelCommandEnabled { get; } = true;
        private readonly Lazy<RelayCommand> okCommand;
        private readonly Lazy<RelayCommand> cancelCommand;

        public DialogViewModelBase()
        {
            // Both commands are created on first read of OkCommand or CancelCommand. Their
            // CanExecute reads the virtual enabled flags on each query, so by default OK is
            // disabled while HasErrors is true.
            okCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => this.OkCommandEnabled, async () => await HandleOkAction()));
            cancelCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => this.CancelCommandEnabled, () => Close()));
        }

        public event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;

        public ICommand OkCommand { get => okCommand.Value; }

        public ICommand CancelCommand { get => cancelCommand.Value; }
        private bool isWindowEnabled = true;
        public bool IsWindowEnabled { get => isWindowEnabled; set => SetField(ref isWindowEnabled, value, nameof(IsWindowEnabled)); }
        private bool isReadonly;
        public bool IsReadonly
        {
            get { return isReadonly; }
            set { SetField(ref isReadonly, value, nameof(IsReadonly)); }
        }
        protected Func<bool> okAction { get; set; }
        protected Func<Task<bool>> okActionAsync { get; set; }
        protected Action cancelAction { get; set; }

        protected virtual bool OkCommandEnabled
        {
            get => !HasErrors;
        }

        protected void InvokeRequestCloseDialog(RequestCloseDialogEventArgs e)
        {
            RequestCloseDialog?.Invoke(this, e);
        }

        protected void Close()
        {
            // cancelAction runs before the close request is raised, so it still sees the dialog's
            // state.
            cancelAction?.Invoke();
            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(false));
        }

        protected virtual void ValidateForm()
        {
        }

        async Task HandleOkAction()
        {
            // ValidateForm runs first so that an override can add errors. If any error is present,
            // nothing runs and the dialog stays open.
            ValidateForm();
            if (HasErrors)
            {
                return;
            }
            try
            {
                // okActionAsync takes precedence, and okAction is ignored when both are set. If
                // neither is set, the dialog closes with true. If okAction returns false, the
                // dialog stays open.
                if (okActionAsync != null)
                {
                    await HandleOkActionAsync();
                }
                else if (okAction == null || okAction.Invoke())
                {
                    InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
                }
            }
            catch (BaseMessageException ex)
            {
                // Only BaseMessageException is handled here. Its message is shown and the dialog
                // closes with false. Other exception types are not caught in this method.
                Logger.LogException(ex);
                LANLARELMessageBox.ShowOK(ex.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE,
                        System.Windows.MessageBoxImage.Error);
                InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(false));
            }
        }

        private async Task HandleOkActionAsync()
        {
            var success = false;
            try
            {
                // The window is disabled while the async action runs, and the short delay lets
                // that state apply before the action starts.
                IsWindowEnabled = false;
                await Task.Delay(50); // give a time to beginning window's disabling
                success = await okActionAsync();
            }
            finally
            {
                // The finally block re-enables the window when the action returned false or threw.
                // An exception still propagates to HandleOkAction. On success the window stays
                // disabled and the dialog closes with true.
                if (success)
                {
                    InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
                }
                else
                {
                    IsWindowEnabled = true;
                }
            }
        }
    }
}
