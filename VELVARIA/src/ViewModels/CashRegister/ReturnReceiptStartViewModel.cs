/*
 * Start view model for return receipts. ReceiptReady holds only when the state allows editing and
 * the receipt exists, has sales and has a parent.
 */
using VELVARIA.Core.Models;
using VELVARIA.Helpers.Commands;

namespace VELVARIA.ViewModels.CashRegister
{
    public class ReturnReceiptStartViewModel : CashRegisterReturnPaymentOperation
    {
        public ReturnReceiptStartViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
        }

        private bool ReceiptReady => State.CanEdit && ReceiptVM != null && ReceiptVM.HasSales && ReceiptVM.HasParent;
    }
}
