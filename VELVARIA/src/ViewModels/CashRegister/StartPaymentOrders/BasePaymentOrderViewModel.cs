/*
 * Shared base for payment orders that need an order number, which is stored on the receipt as
 * PrePayOrderNum. Editing the number revalidates it. Validate reports false while any error
 * remains on the view model, not only on the number.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;

namespace VELVARIA.ViewModels.CashRegister.StartPaymentOrders
{
    public abstract class BasePaymentOrderViewModel : ReceiptTotalsViewModel
    {
        protected BasePaymentOrderViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
        }

        public string OrderNumber
        {
            get => ReceiptVM.PrePayOrderNum;
            set
            {
                if (ReceiptVM.PrePayOrderNum != value)
                {
                    ReceiptVM.PrePayOrderNum = value;
                    OnPropertyChanged(nameof(OrderNumber));
                    ValidateOrderNumber();
                }
            }
        }

        private void ValidateOrderNumber()
        {
            // The old message is cleared first so the error reflects only the current value;
            // whitespace alone counts as empty.
            RemoveError(nameof(OrderNumber), "Необхідно заповнити поле");
            if (string.IsNullOrWhiteSpace(OrderNumber))
            {
                AddError(nameof(OrderNumber), "Необхідно заповнити поле");
            }
        }

        public override bool Validate()
        {
            ValidateOrderNumber();
            return !HasErrors;
        }
    }
}
