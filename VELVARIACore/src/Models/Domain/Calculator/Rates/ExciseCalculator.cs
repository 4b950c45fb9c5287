/*
 * Excise calculator: all calculation is inherited from RateCalculator, and only excise-type rates
 * are selected.
 */
using System;

namespace VELVARIA.Core.Models.Domain.Calculator.Rates
{
    /// <summary>
    /// Калькулятор акциза
    /// </summary>
    public class ExciseCalculator : RateCalculator
    {
        protected override RateType Type => RateType.ExciseTax;

        public ExciseCalculator()
        { }
    }
}
