/*
 * Internet payment order; it adds nothing to the order-number and totals behaviour of its base.
 */
using VELVARIA.Core.Models.Domain.CashRegister;

namespace VELVARIA.ViewModels.CashRegister.StartPaymentOrders
{
    public class InternetPaymentOrderViewModel : BasePaymentOrderViewModel
    {
        public InternetPaymentOrderViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
        }
    }
}
