/*
 * Calculates VAT like the base calculator, except when the parameter's rates also include an
 * excise rate. In that case the excise is first computed through the injected excise calculator
 * and subtracted from the final sum. VAT is then extracted from the remainder, and the subtracted
 * excise is reported as removed taxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.Models.Domain.Calculator.Rates
{
    /// <summary>
    /// Калькулятор НДС, его отлечительной фишкой является поддержка работы с Акцизом
    /// </summary>
    public class VATCalculator : RateCalculator
    {
        private readonly RateCalculator exciseCalculator;

        public VATCalculator(ExciseCalculator exciseCalculator)
        {
            this.exciseCalculator = exciseCalculator;
        }

        protected override RateType Type => RateType.VAT;

        protected override Turnover GetTurnover(CalcParameter parameter)
        {
            var secondaryCalculator = GetSecondaryRateCalculator(parameter.Rates);
            if (secondaryCalculator != null)
            {
                var secondaryResult = secondaryCalculator.CalcPerSale(parameter.Source);
                // Excise is rounded to two places before subtraction, e.g. final sum 120 with 5%
                // excise: 120 * 5 / 105 = 5.714… becomes 5.71, leaving a VAT turnover of 114.29.
                var secondarySum = secondaryResult.RateSum.Round2();

                return new Turnover
                {
                    Sum = parameter.FinalSum - secondarySum,
                    DiscountSum = parameter.DiscountSum,
                    RemovedTaxes = secondarySum
                };
            }

            return base.GetTurnover(parameter);
        }

        private RateCalculator GetSecondaryRateCalculator(List<Rate> rates)
        {
            var hasExciseRate = rates.Any(r => r.TypeID == RateType.ExciseTax);

            RateCalculator secondaryCalculator = null;
            if (hasExciseRate)
                secondaryCalculator = exciseCalculator;

            return secondaryCalculator;
        }
    }
}
