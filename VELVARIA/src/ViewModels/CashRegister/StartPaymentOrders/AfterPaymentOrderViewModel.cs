/*
 * Drives the start of an afterpayment: it finds the fiscalised prepayment receipt by its number
 * and prepares the current receipt to pay the rest. When the receipt already has a parent, the
 * constructor loads that parent and locks number entry. Otherwise the user types a number and runs
 * SearchReceiptCommand. The search checks the found receipt's children before it calls
 * PrepareAfterPayment and refreshes every property.
 */
using VELVARIA.Core;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Facades;
using VELVARIA.Helpers.Commands;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace VELVARIA.ViewModels.CashRegister.StartPaymentOrders
{
    internal class AfterPaymentOrderViewModel : BasePaymentOrderViewModel
    {
        public AfterPaymentOrderViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
            this.receiptFacade = ServiceLocator.Get<IReceiptFacade>();
            this.receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            // Number entry is allowed only for a receipt with no parent, and ReceiptFound is its
            // inverse.
            canEnterFN = !ReceiptVM.HasParent;
            if(ReceiptVM.HasParent)
            {
                parentReceipt = receiptFacade.GetParent(ReceiptVM);
                receiptNumber = parentReceipt.FiscalNumber;
            }

            SearchReceiptCommand = new AsyncRelayCommand(SearchReceiptEnabled, SearchReceipt);

        }

        private string receiptNumber;
        public string ReceiptNumber
        {
            get => receiptNumber;
            set
            {
                // Re-evaluating the command on each change keeps its enabled state in step with
                // the typed number.
                if(this.SetField(ref receiptNumber, value))
                {
                    SearchReceiptCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool canEnterFN;
        public bool CanEnterFN
        {
            get => canEnterFN;
            set
            {
                if(this.SetField(ref canEnterFN, value))
                {
                    SearchReceiptCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool ReceiptFound => !CanEnterFN;

        private ReceiptViewModel parentReceipt;

        public string Prepayment => ReceiptVM.AlreadyPayed.UIStyleToD2();

        public string AfterPayment => ReceiptVM.Sum.UIStyleToD2();

        private readonly IReceiptFacade receiptFacade;
        private readonly IReceiptEngine receiptEngine;

        public AsyncRelayCommand SearchReceiptCommand { get; }

        /// <summary>
        /// The search is enabled only while entry is allowed and a number has been typed.
        /// </summary>
        private System.Predicate<object> SearchReceiptEnabled => o => CanEnterFN && !string.IsNullOrEmpty(ReceiptNumber);

        private async Task SearchReceipt()
        {
            // Locking entry first disables the command, so a second search cannot start while this
            // one awaits.
            CanEnterFN = false;
            // Asks for a fiscalised Prepayment receipt with the typed number under this register's
            // fiscal number.
            var receiptRequest = new ReceiptRequest(cashRegister.FiscalNumber, ReceiptNumber, LANLARELCheckDocumentSubType.Undefined)
            {
                PaymentOrder = PaymentOrder.Prepayment,
                Status = DocumentStatus.Fiscalised
            };
            var receipt = await receiptFacade.AttemptGetReceipt(receiptRequest);
            if (!receipt.HasError)
            {
                // A child receipt whose LeftToPay has no value marks the prepayment as fully paid;
                // in that case entry is unlocked and an error is shown.
                if(receiptEngine.GetChildReceipts(receipt.Value.ID).
                                    Where(x => !x.LeftToPay.HasValue).
                                    LastOrDefault() != null)
                {
                    CanEnterFN = true;
                    LANLARELMessageBox.ShowOK($"Чек з фіскальним номером \"{receipt.Value.FiscalNumber}\" вже повністю оплачений",
                        System.Windows.MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                // On a lookup error, entry is unlocked and the error text is shown.
                CanEnterFN = true;
                LANLARELMessageBox.ShowOK(receipt.Error, System.Windows.MessageBoxImage.Error);
                return;
            }

            // This point is reached only when the receipt was found and has no such child.
            ReceiptVM.PrepareAfterPayment(receipt.Value);

            RefreshEntireViewModel();
        }
    }
}
