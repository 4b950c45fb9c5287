/*
 * Wraps a tax rate for display, optionally carrying a sum and turnover taken from a receipt rate
 * summary. The static helpers build view models from either source and order them by rate type,
 * then by amount descending, then by letter.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Utils;

namespace VELVARIA.ViewModels {
    public class RateViewModel {
        readonly Rate model;
        readonly decimal mp;

        public RateViewModel(ReceiptRate rateSummary) {
            model = rateSummary.Rate;
            mp = rateSummary.Sum;
            // Sum is the display text of SumNum produced by UIStyleToD2.
            Sum = SumNum.UIStyleToD2();
            Turnover = rateSummary.Turnover;
        }

        public RateViewModel(Rate rate) {
            model = rate;
            // A plain rate has a zero sum, and Turnover keeps its default of 0.
            mp = 0m;
            Sum = SumNum.UIStyleToD2();
        }

        public Rate Model => model;

        /// <summary>
        /// The percent is cut to an integer, so 7.5 shows as "7%". ReportName below does the same
        /// with an upper-case replacement.
        /// </summary>
        public string Name => $"{model.TypeName.Replace("Акциз", "Акцизний податок")} {model.Letter}  {(int)AmountNum}%";

        public string ReportName => $"{model.TypeName.Replace("Акциз", "АКЦИЗНИЙ ПОДАТОК")} {model.Letter}  {(int)AmountNum}%";

        public string TurnoverName => $"ОБІГ {model.Letter}";

        public string Letter => model.Letter;
        public RateType Type => model.TypeID;
        public string TypeName => model.TypeName;
        public string Amount => model.AmountText;
        /// <summary>
        /// A missing amount counts as 0, so in the descending order it comes after any positive
        /// rate.
        /// </summary>
        public decimal AmountNum => model.Amount ?? 0;
        /// <summary>
        /// An ID of -1 marks the empty rate.
        /// </summary>
        public bool EmptyRate => model.ID == -1;
        public long ID => model.ID;
        public long ParentID => model.ParentID;
        public decimal Turnover { get; }

        public string Sum { get; }
        public decimal SumNum => mp;

        public bool IsValid(UKTZED uKTZED, out string errorMessage) {
            return model.IsValid(uKTZED, out errorMessage);
        }

        public static IEnumerable<RateViewModel> GetRatesList(IEnumerable<ReceiptRate> rates) {
            return GetOrderedRates(rates.Select(r => new RateViewModel(r)));
        }

        public static IEnumerable<RateViewModel> GetRatesList(IEnumerable<Rate> rates) {
            return GetOrderedRates(rates.Select(r => new RateViewModel(r)));
        }

        /// <summary>
        /// Example: within one type, rates of 20 and 7 give 20 first, and equal amounts are ordered
        /// by letter.
        /// </summary>
        public static IEnumerable<RateViewModel> GetOrderedRates(IEnumerable<RateViewModel> rates) {
            return rates.OrderBy(r => r.Type)
                    .ThenByDescending(r => r.AmountNum)
                    .ThenBy(r => r.Letter);
        }

        public override string ToString() {
            // A rate without a rate amount shows that text alone. Any other rate appends its
            // letter.
            if (Model.AmountText == "Без ставки")
                return Model.AmountText;
            else
                return Model.AmountText + " (літера " + Model.Letter + ")";
        }
    }
}
