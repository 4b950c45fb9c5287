/*
 * Computes, for the one rate type chosen by a subclass, the tax contained in receipt sale
 * operations and totals it per distinct rate. Calculate builds one summary per distinct rate of
 * that type across all sales. It runs CalcPerSale on each sale carrying such a rate, adds each
 * result to the matching summary, then rounds every total. CalcPerSale takes the first matching
 * rate on the sale's good, gets the taxable amount through the overridable GetTurnover, and
 * extracts the tax from that tax-inclusive amount with CalcRate. Subclasses change behaviour
 * through Type, GetTurnover and CalcRate.
 */
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.Models.Domain.Calculator.Rates
{
    /// <summary>
    /// Утилита для расчета ставок по продаже
    /// </summary>
    public abstract partial class RateCalculator
    {
        /// <summary>
        /// Тип ставки с которой работает калькулятор
        /// </summary>
        protected virtual RateType Type { get; }

        public RateCalculator()
        { }

        public IEnumerable<ReceiptRate> Calculate(IEnumerable<Operation> sales)
        {
            // Every sale must have a good, because rate selection and summaries both read its
            // rates; one missing good aborts the whole calculation.
            if (sales.Any(s => s.CurGood == null))
                throw new InvalidOperationException("Неможливо вирахувати ставки без товарів");

            var rateSales = sales
                .Where(s => s.CurGood.Rates != null && s.CurGood.Rates.Any(r => r.TypeID == Type))
                .ToArray();

            // Summaries come from all sales, but only rates of this type are kept, so they cover
            // every rate a rateSales entry can produce.
            var summaries = InitSummaries(sales);
            foreach (var sale in rateSales)
            {
                var result = CalcPerSale(sale);
                // First assumes a summary exists for the rate returned by CalcPerSale, which
                // selects by the same type filter that InitSummaries used.
                var summary = summaries.First(s => s.RateID == result.RateID);
                FillSummary(summary, result);
            }

            foreach (var summary in summaries)
            {
                // Totals are rounded only once every sale has been added, so per-sale rounding is
                // not summed.
                summary.Sum = summary.Sum.Round2();
            }

            return summaries;
        }

        public CalcResult CalcPerSale(Operation sale)
        {
            if (sale.CurGood == null)
                throw new InvalidOperationException("Неможливо вирахувати ставку без товара");

            // If a good has several rates of this type, only the first is used.
            var rate = sale.CurGood.Rates.FirstOrDefault(r => r.TypeID == Type);
            if (rate == null)
                return new CalcResult();

            var parameter = new CalcParameter(sale, rate);
            var turnover = GetTurnover(parameter);
            var rateSum = CalcRate(turnover.Sum, parameter);

            return new CalcResult(parameter.Rate)
            {
                Turnover = turnover,
                RateSum = rateSum
            };
        }

        private IEnumerable<ReceiptRate> InitSummaries(IEnumerable<Operation> sales)
        {
            var rates = sales
                .SelectMany(s => s.CurGood.Rates ?? new List<Rate>())
                .Where(r => r.TypeID == Type)
                .Distinct()
                .ToArray();

            var rateCount = rates.Length;
            var summaries = new ReceiptRate[rateCount];
            for (var i = 0; i < rateCount; i++)
            {
                summaries[i] = new ReceiptRate(rates[i]);
            }
            return summaries;
        }

        private void FillSummary(ReceiptRate summary, CalcResult result)
        {
            var turnover = result.Turnover;

            summary.Sum += result.RateSum;
            summary.Turnover += turnover.Sum;

            // RemovedTaxes stays null until a sale adds a positive amount, and DiscountSum stays
            // null until a sale adds a nonzero one, so a null total means none was recorded.
            if (turnover.RemovedTaxes > 0)
                summary.RemovedTaxes = summary.RemovedTaxes.GetValueOrDefault() + turnover.RemovedTaxes;

            if (turnover.DiscountSum > 0 || turnover.DiscountSum < 0)
                summary.DiscountSum = summary.DiscountSum.GetValueOrDefault() + turnover.DiscountSum;
        }

        /// <summary>
        /// Default taxable amount: the sale's final sum, with its discount passed along and no
        /// removed taxes.
        /// </summary>
        protected virtual Turnover GetTurnover(CalcParameter parameter)
        {
            return new Turnover
            {
                Sum = parameter.FinalSum,
                DiscountSum = parameter.DiscountSum,
            };
        }

        protected virtual decimal CalcRate(decimal turnover, CalcParameter parameter)
        {
            var amount = parameter.Rate.Amount ?? 0;
            // Extracts tax from a tax-inclusive amount, e.g. turnover 120 at rate 20 gives 120 *
            // 20 / 120 = 20. A rate with no Amount gives zero tax.
            return (turnover * amount / (100 + amount)).Round8();
        }

        public struct CalcResult
        {
            public CalcResult(Rate rate)
                : this()
            {
                RateID = rate.ID;
            }

            public long RateID { get; }
            public Turnover Turnover { get; set; }
            public decimal RateSum { get; set; }
        }

        /// <summary>
        /// Sum is the amount the rate is extracted from; RemovedTaxes holds other tax already
        /// subtracted from it, as VATCalculator does with excise.
        /// </summary>
        public struct Turnover
        {
            public decimal Sum { get; set; }
            public decimal RemovedTaxes { get; set; }
            public decimal DiscountSum { get; set; }
        }

        protected partial struct CalcParameter
        {
            public Operation Source { get; }
            public List<Rate> Rates { get; }
            public Rate Rate { get; }
            public decimal FinalSum { get; }
            public decimal DiscountSum { get; set; }
        }
    }
}
