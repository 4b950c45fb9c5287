/*
 * Base for operations that show a receipt's totals. It listens to SumChanged on the current
 * receipt and to ReceiptChanged on the state. Either event raises change notices for TotalSum,
 * DiscountSum and Sum. Dispose unhooks from the receipt that is current at that time and from the
 * state.
 */
using VELVARIA.Core.Utils;

namespace VELVARIA.ViewModels.CashRegister
{
    public abstract class ReceiptTotalsViewModel : CashRegisterOperation
    {
        protected ReceiptTotalsViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
            if ((ReceiptVM != null))
            {
                ReceiptVM.SumChanged += ReceiptVM_SumChanged;
            }

            receiptState.ReceiptChanged += ReceiptState_ReceiptChanged;
        }

        public string TotalSum => ReceiptVM?.NominalSum.UIStyleToD2();

        public string DiscountSum => ReceiptVM?.DiscountSum;

        public string Sum => ReceiptVM?.Sum.UIStyleToD2();

        public override void Dispose()
        {
            base.Dispose();
            if ((ReceiptVM != null))
            {
                ReceiptVM.SumChanged -= ReceiptVM_SumChanged;
            }

            receiptState.ReceiptChanged -= ReceiptState_ReceiptChanged;
        }

        protected virtual void ReceiptVM_SumChanged()
        {
            OnPropertyChanged("TotalSum");
            OnPropertyChanged("DiscountSum");
            OnPropertyChanged("Sum");
        }

        /// <summary>
        /// Hooks SumChanged on the receipt that is now current, then refreshes all three totals,
        /// which read null when there is no receipt.
        /// </summary>
        private void ReceiptState_ReceiptChanged(object sender, ReceiptStateChangedArgs e)
        {
            if ((ReceiptVM != null))
            {
                ReceiptVM.SumChanged += ReceiptVM_SumChanged;
            }

            this.ReceiptVM_SumChanged();
        }
    }
}
