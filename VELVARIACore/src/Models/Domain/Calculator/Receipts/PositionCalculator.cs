namespace VELVARIA.Core.Models.Domain.Calculator.Receipts
{
    /// <summary>
    /// Утилитный класс процесса расчета специализирующийся на сумме
    /// </summary>
    public class PositionCalculator
    {
        private readonly Receipt receipt;
        public PositionCalculator(Receipt receipt)
        {
            this.receipt = receipt;
        }

        /// <summary>
        /// True whenever a discount is set, even a zero one, because only HasValue is checked.
        /// </summary>
        private bool HasDiscount => receipt.DiscountSum.HasValue;
    }
}
