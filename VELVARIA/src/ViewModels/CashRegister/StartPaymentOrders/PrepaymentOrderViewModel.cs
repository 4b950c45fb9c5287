/*
 * Edits the prepayment part of a receipt, either as an amount or as a percentage of the receipt's
 * PrepaymentSourceSum. It keeps the amount and percentage in step and pushes the remainder to the
 * receipt with SetPrepayment. An edited amount recomputes the percentage, and an edited percentage
 * recomputes the amount. A change in the receipt's sums keeps the percentage and recomputes the
 * amount.
 */
using VELVARIA.Core.Utils;

namespace VELVARIA.ViewModels.CashRegister.StartPaymentOrders
{
    public class PrepaymentOrderViewModel : BasePaymentOrderViewModel
    {
        public PrepaymentOrderViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
        {
            // Starts with the receipt's Sum as the prepayment; with SourceSum 1000 and Sum 400,
            // the afterpayment is 600. Fields are set directly, so nothing is validated or
            // announced here.
            prepaymentMoney = ReceiptVM.Sum;
            afterpayment = this.SourceSum - PrepaymentMoney;
            this.prepaymentPercents = CalcHelper.CalcPercentsFromSum(this.SourceSum, prepaymentMoney);
            ReceiptVM.SetPrepayment(afterpayment, default);
            canEnterPrepayment = receiptState.HasSales;
        }

        private decimal SourceSum => ReceiptVM.PrepaymentSourceSum;

        private bool canEnterPrepayment;
        public bool CanEnterPrepayment
        {
            get => canEnterPrepayment;
            set => this.SetField(ref canEnterPrepayment, value);
        }

        private decimal prepaymentMoney;
        public decimal PrepaymentMoney
        {
            get => prepaymentMoney;
            set
            {
                if (this.SetField(ref prepaymentMoney, value))
                {
                    // An invalid amount is stored and flagged, but the percentage and afterpayment
                    // keep their last valid values.
                    if (!ValidatePrepaymentMoney(this.prepaymentMoney))
                    {
                        return;
                    }

                    this.prepaymentPercents = CalcHelper.CalcPercentsFromSum(this.SourceSum, this.PrepaymentMoney);
                    ValidatePrepaymentPercents(this.prepaymentPercents);
                    OnPropertyChanged(nameof(this.PrepaymentPercents));
                    this.CalcAfterpayment();
                }
            }
        }

        private bool ValidatePrepaymentMoney(decimal value) => ValidateDecimal(value, nameof(PrepaymentMoney), SourceSum);

        private decimal prepaymentPercents;
        public decimal PrepaymentPercents
        {
            get => prepaymentPercents;
            set
            {
                if (this.SetField(ref prepaymentPercents, value))
                {
                    if (!ValidatePrepaymentPercents(prepaymentPercents))
                    {
                        return;
                    }

                    // A valid percentage sets the amount. The amount is then revalidated, so an
                    // error left from an earlier entry is cleared or kept.
                    this.RecalcWithPercents();
                    ValidatePrepaymentMoney(this.prepaymentMoney);
                }
            }
        }

        private bool ValidatePrepaymentPercents(decimal value) => ValidateDecimal(value, nameof(PrepaymentPercents), 100);

        /// <summary>
        /// A value must be greater than zero and at most UpperBound.
        /// Returns false while any error is left on the property.
        /// </summary>
        private bool ValidateDecimal(decimal value, string propName, decimal UpperBound)
        {
            // Both messages are cleared first so only the current value decides. The bound is
            // inclusive: with a bound of 100, 100 passes, 100.5 is out of range, and 0 or less
            // fails the greater-than-zero check.
            RemoveError(propName, "Значення виходить за межі допустимих значень");
            RemoveError(propName, "Значення повинне бути більше нуля");

            if (value > UpperBound)
            {
                AddError(propName, "Значення виходить за межі допустимих значень");
            }

            else if (value <= 0)
            {
                AddError(propName, "Значення повинне бути більше нуля");
            }

            // The result counts any error on the property, not only these two.
            return !HasAnyErrors(propName);
        }

        private decimal afterpayment;
        public decimal AfterPayment
        {
            get => afterpayment;
            set => this.SetField(ref afterpayment, value);
        }

        private void CalcAfterpayment()
        {
            // AfterPayment is SourceSum minus PrepaymentMoney, for example 1000 - 300 = 700, and
            // the receipt is given the same value.
            AfterPayment = this.SourceSum - this.PrepaymentMoney;
            ReceiptVM.SetPrepayment(this.AfterPayment, default);
        }

        public override bool Validate()
        {
            // All errors are cleared and rebuilt, so base.Validate sees only the current amount,
            // percentage and order-number errors.
            RemoveAllErrors();
            ValidatePrepaymentMoney(this.PrepaymentMoney);
            ValidatePrepaymentPercents(this.PrepaymentPercents);
            return base.Validate();
        }


        protected override void ReceiptVM_SumChanged()
        {
            // ReceiptChanged can call this with no receipt; nothing is recalculated then.
            if (ReceiptVM == null)
            {
                return;
            }
            CanEnterPrepayment = receiptState.HasSales;
            base.ReceiptVM_SumChanged();
            // The percentage is kept, and the amount follows the new SourceSum.
            RecalcWithPercents();

            // A zero amount sets the percentage to zero directly, without validation.
            if(this.PrepaymentMoney == 0)
            {
                prepaymentPercents = default;
                OnPropertyChanged(nameof(PrepaymentPercents));
            }
        }

        private void RecalcWithPercents()
        {
            // Writes the field and raises the notice without going through the setter, so the
            // amount is not validated here.
            prepaymentMoney = CalcHelper.CalcSumFromPercents(SourceSum, PrepaymentPercents);
            OnPropertyChanged(nameof(PrepaymentMoney));
            CalcAfterpayment();
        }
    }
}
