namespace VELVARIA.Core.Models.Domain.Calculator.Rates
{
    public abstract partial class RateCalculator
    {
        protected partial struct CalcParameter
        {
            /// <summary>
            /// The line's final sum is taken as it stands on the sale; its discount is the whole of
            /// the line's discount container (with the parts left to pay or already paid, and the
            /// direction's sign), as the fiscal document's lines carry it. Its goods supplies the
            /// full rate list.
            /// </summary>
            public CalcParameter(Operation sale, Rate rate)
                : this()
            {
                Source = sale;
                Rates = sale.CurGood.Rates;
                Rate = rate;
                FinalSum = sale.PriceOut ?? 0;
                DiscountSum = sale.CreateDiscountContainer().TotalWithDirection;
            }
        }
    }
}
