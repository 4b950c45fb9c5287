/*
 * Builds a preview of the current receipt, shown without a footer. It also offers a Return command
 * that sets the state's operation from cashRegister.State.
 */
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.Commands;
using System.Windows.Input;

namespace VELVARIA.ViewModels.CashRegister
{
    public class ReceiptCashRegisterPreviewViewModel : CashRegisterOperation
    {
        public ReceiptCashRegisterPreviewViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
            ReturnCommand = new RelayCommand(Return);

            // A deep clone is shown so that setting the preview status never touches the live
            // receipt.
            var vm = ReceiptVM.CreateDeepClone();
            vm.SetStatus(DocumentStatus.Preparing, false);
            ReceiptToDisplay = new DocumentToDisplayViewModel(vm)
            {
                ShowFooter = false
            };
        }

        public DocumentToDisplayViewModel ReceiptToDisplay { get; }

        public ICommand ReturnCommand { get; }


        private void Return()
        {
            State.ChangeOperation(cashRegister.State);
        }
    }
}
