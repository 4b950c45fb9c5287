namespace VELVARIA.Core.Models.Domain.Calculator.Rates
{
    public abstract partial class RateCalculator
    {
        protected partial struct CalcParameter
        {
            /// <summary>
            /// The line's final sum and discount are taken as they stand on the sale; its goods
            /// supplies the full rate list.
            /// </summary>
            public CalcParameter(Operation sale, Rate rate)
                : this()
            {
                Source = sale;
                Rates = sale.CurGood.Rates;
                Rate = rate;
                FinalSum = sale.PriceOut ?? 0;
                DiscountSum = sale.DiscountSum ?? 0;
            }
        }
    }
}
