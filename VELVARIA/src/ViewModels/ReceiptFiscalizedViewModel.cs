/*
 * Shows a receipt that has been or is being fiscalized and sends it to the server. When the view
 * loads, a receipt that is not yet fiscalized is marked Fiscalising and sent, unless it is
 * blocked. The resend command repeats the same send. After a send, the register state moves to
 * ShowFiscalisedReceipt on success or back to AfterPay otherwise, but only when the receipt is not
 * blocked and a shift is open. The receipt can also be printed, shown as a QR code or mailed as a
 * PDF using the selected firm's mail settings.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.UC.ReceiptControls;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using VELVARIA.Helpers;
using VELVARIA.ViewModels.CashRegister;
using VELVARIA.Facades;


namespace VELVARIA.ViewModels
{
    /// <summary>
    /// Receipt which is fiscalized and sent to server
    /// </summary>
    public class ReceiptFiscalizedViewModel : CashRegisterOperation
    {
        private DocumentToDisplayViewModel receiptToDisplay;

        private readonly IBusinessUnitEngine buEngine;
        private readonly IReceiptFacade     receiptFacade;
        private readonly MainHelper         manager;

        private bool fiscalizing;

        public ReceiptFiscalizedViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState)
            : base(navigator, receiptState)
        {
            this.buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            this.manager = MainHelper.Instance;
            receiptFacade = ServiceLocator.Get<IReceiptFacade>();

            PrintReceiptCommand = new RelayCommand(PrintReceipt);
            ScanQRCodeCommand = new RelayCommand(ScanQRCode);
            // The resend command runs the same Fiscalize as the load handler, including its wait
            // bar and state change, but it does not set the Fiscalising status first.
            ReSendCommand = new AsyncRelayCommand(Fiscalize);
            ReceiptToDisplay = new DocumentToDisplayViewModel(ReceiptVM);
        }

        public DocumentToDisplayViewModel ReceiptToDisplay { get; }

        public override void UpdateOperation()
        {
            base.UpdateOperation();
            // DisplayButtons depends on State.Operation, so it is notified again on each operation
            // update.
            OnPropertyChanged(nameof(DisplayButtons));
        }

        /// <summary>
        /// Invoked from View when xaml is loaded
        /// </summary>
        public async void Control_Loaded()
        {
            if (ReceiptVM?.Status != DocumentStatus.Fiscalised)
            {
                // A receipt that is not fiscalized is marked Fiscalising before sending is
                // tried.
                ReceiptVM?.SetStatus(DocumentStatus.Fiscalising, true);
            }
            else
            {
                // A receipt that is already fiscalized only moves the flow on from WaitAnswerFromGov,
                // and is never sent again.
                if (State.Operation == CashRegisterState.WaitAnswerFromGov)
                {
                    State.ChangeOperation(CashRegisterState.ShowFiscalisedReceipt);
                }

                return;
            }

            // A blocked receipt keeps its Fiscalising status but is not sent.
            if (ReceiptVM?.IsBlocked == true)
                return;

            await Fiscalize();
        }

        private async Task Fiscalize()
        {
            // Without a receipt there is no send and no state change.
            if (ReceiptVM == null)
                return;

            navigator.SetWaitBarVisibility(true);
            fiscalizing = true;

            // The wait bar is hidden in finally, so a failing send still clears it. The exception
            // then propagates and the state change below is skipped.
            try
            {
                await receiptFacade.SendSalesReceipt(ReceiptVM);
            }
            finally
            {
                fiscalizing = false;
                navigator.SetWaitBarVisibility(false);
            }

            OnPropertyChanged("IsBlocked");

            // A blocked receipt, or no open shift, leaves the register state unchanged after the
            // send.
            if (!ReceiptVM.IsBlocked && manager.OpenedShift != null)
            {
                if (ReceiptVM.Status != DocumentStatus.Fiscalised)
                {
                    // AfterPay while fiscalizing rolls the register back to the step before
                    // fiscalization, so the receipt can be sent again.
                    State.ChangeOperation(CashRegisterState.AfterPay);
                }
                else
                {
                    State.ChangeOperation(CashRegisterState.ShowFiscalisedReceipt);
                }
            }
        }

        public ICommand SendOnEmailCommand => new RelayCommand(SendOnEmail);

        private void SendOnEmail()
        {
            ReceiptToDisplay.ReceiptToJpeg();
            var pdfContent = ReceiptToDisplay.ReceiptToPdf();

            // Mail settings come from the firm selected in the main window, so a firm must be
            // selected. When no settings are stored, nothing happens.
            long firmId = manager.MainWindowViewModel.FirmSelect.SelectedFirm.ID;
            var mailSettings = ServiceLocator.Get<IFirmEngine>().GetMailSettings(firmId);

            if (mailSettings != null)
            {
                // Settings that exist but cannot be used produce a message box and no dialog.
                if (!mailSettings.WeCanUseThisSettings())
                {
                    LANLARELMessageBox.ShowOK("З'єднання з поштовим\nсервером не встановлено!\nПеревірте правильність налаштувань");
                    return;
                }

                var dialog = ServiceLocator.Get<Helpers.IWindowDialogService>();
                dialog.ShowDialog("", new SendReceiptOnEmailViewModel(mailSettings, ReceiptVM.FiscalNumber,
                    ReceiptVM.CashRegisterFiscalNumber, pdfContent, ReceiptVM.GetReceiptLink()));
            }
        }

        public ICommand PrintReceiptCommand { get; }

        private void PrintReceipt()
        {
            ReceiptToDisplay.Print();
        }

        public ICommand ScanQRCodeCommand { get; }

        private void ScanQRCode()
        {
            ReceiptVM.ShowQR();
        }

        public ICommand ReSendCommand { get; }

        /// <summary>
        /// Whether to hide or show buttons such as [Send on email], [Print], [QR]
        /// </summary>
        public bool DisplayButtons => (State.Operation != CashRegisterState.WaitAnswerFromGov);
    }
}
