/*
 * Ordinary sales payment order; it only shows the receipt totals provided by its base.
 */
using VELVARIA.Core.Models.Domain.CashRegister;

namespace VELVARIA.ViewModels.CashRegister.StartPaymentOrders
{
    public class SalesPaymentOrderViewModel : ReceiptTotalsViewModel
    {
        public SalesPaymentOrderViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
        }
    }
}
