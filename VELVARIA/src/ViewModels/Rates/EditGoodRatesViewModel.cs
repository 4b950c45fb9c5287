/*
 * Lets a goods editor pick one tax rate of a given RateType from a parent list, then shows the
 * rates that share the chosen rate's ParentID as a child list. The constructor filters the
 * supplied rates to this type, prepends an empty choice, groups the rates by ParentID and
 * preselects the good's current rate. Subclasses hook in through ValidateParentTax, which can veto
 * a selection, and AfterSetParentTax, which runs after an accepted change. UpdateGoods writes the
 * final choice back to a Goods object, and sibling tax editors are reached through goodsViewModel.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace VELVARIA.ViewModels.Rates
{
    public abstract class EditGoodRatesViewModel : ViewModelBase
    {
        protected RateType rateType;
        /// <summary>
        /// Rate IDs dropped by InitItems when excludeDeprecated is true, and the IDs for which
        /// Exclude returns false.
        /// </summary>
        private readonly long[] excluded = new long[] { 4, 6 };

        /// <summary>
        /// Maps each ParentID to the rates of this type that carry it; built once in InitItems and
        /// never containing the empty choice.
        /// </summary>
        protected IReadOnlyDictionary<long, IEnumerable<RateViewModel>> rateGroups;
        protected EditGoodsViewModel goodsViewModel;

        protected RateViewModel selectedParentTax;
        protected ObservableCollection<RateViewModel> parentTaxes;

        protected RateViewModel selectedChildTax;
        protected ObservableCollection<RateViewModel> childTaxes;

        protected bool isChildTaxEnabled;

        protected bool isParentTaxEnabled = true;


        public EditGoodRatesViewModel(RateType rateType, List<Rate> ratesRange, IEnumerable<Rate> goodsRate, EditGoodsViewModel goodsViewModel)
        {
            this.rateType = rateType;
            this.goodsViewModel = goodsViewModel;

            // The good's archived or system rate is added to ratesRange, the caller's own list, so
            // it still appears as an option; any other current rate is shown only if ratesRange
            // already holds it.
            var goodRate = goodsRate.FirstOrDefault(r => r.TypeID == rateType);
            if (goodRate != null && (goodRate.ArchiveDate.HasValue || goodRate.IsSystemRate))
            {
                ratesRange.Add(goodRate);
            }

            // Items must be built first because InitSelectedItem searches ParentTaxes.
            InitItems(ratesRange, false);
            InitSelectedItem(goodRate);
        }

        protected bool Is14TaxSet => goodsViewModel.VATTax.Is14Tax;
        protected bool IsExciseSet => goodsViewModel.ExciseTax.IsSet;

        public RateType Type => rateType;

        public bool IsSet => !selectedParentTax.EmptyRate;

        public ObservableCollection<RateViewModel> ParentTaxes
        {
            get => parentTaxes;
        }

        public RateViewModel SelectedParentTax
        {
            get => selectedParentTax;

            set
            {
                // A rejected value returns before SetField, so the previous selection is kept and
                // no change is raised; the child rebuild and AfterSetParentTax run only when the
                // value really changes.
                if (!ValidateParentTax(value))
                {
                    return;
                }
                if (SetField(ref selectedParentTax, value))
                {
                    InitChildTaxes(selectedParentTax);
                    AfterSetParentTax();
                }
            }
        }

        public virtual bool IsParentTaxEnabled
        {
            get { return isParentTaxEnabled; }
            set { SetField(ref isParentTaxEnabled, value); }
        }

        public ObservableCollection<RateViewModel> ChildTaxes
        {
            get => childTaxes;
            set => SetField(ref childTaxes, value);
        }

        public RateViewModel SelectedChildTax
        {
            get => selectedChildTax;
            set => SetField(ref selectedChildTax, value);
        }

        public bool IsChildTaxEnabled
        {
            get => isChildTaxEnabled;
            set => SetField(ref isChildTaxEnabled, value);
        }
        public void Reset()
        {
            // Goes through the property setter, so validation, the child rebuild and
            // AfterSetParentTax all apply; First throws if the list has no empty entry.
            SelectedParentTax = ParentTaxes.First(r => r.EmptyRate);
        }

        public RateViewModel GetParentTax(decimal amount)
        {
            // Returns the first non-empty rate whose numeric amount equals amount exactly, or
            // null; amount 20 matches a rate with AmountNum 20 but not one with 20.5.
            return ParentTaxes.FirstOrDefault(r => !r.EmptyRate && r.AmountNum == amount);
        }

        public void UpdateGoods(Goods good)
        {
            // An empty selection removes any rate of this type from the good; otherwise the
            // selected rate's model is added.
            if (selectedParentTax.EmptyRate)
            {
                good.RemoveRate(Type);
            }
            else
            {
                good.AddRate(SelectedParentTax.Model);
            }
        }

        protected virtual bool ValidateParentTax(RateViewModel tax)
        {
            return true;
        }

        protected virtual void AfterSetParentTax()
        {
        }

        private void InitChildTaxes(RateViewModel tax)
        {
            // The empty choice clears and disables the child list.
            if (tax.EmptyRate)
            {
                ChildTaxes = null;
                SelectedChildTax = null;
                IsChildTaxEnabled = false;
                return;
            }

            // Child options are all rates sharing the selected rate's ParentID, so rates with IDs
            // 3 and 5 under ParentID 2 appear together; the child whose ID matches the parent
            // selection is preselected.
            ChildTaxes = new ObservableCollection<RateViewModel>(rateGroups[tax.ParentID]);
            SelectedChildTax = rateGroups[tax.ParentID].First(r => r.ID == tax.ID);
            IsChildTaxEnabled = true;
        }

        private void InitItems(IEnumerable<Rate> allRates, bool excludeDeprecated)
        {
            var rates = allRates.Where(r => r.TypeID == rateType);

            if (excludeDeprecated)
            {
                rates = rates.Where(r => !excluded.Contains(r.ID));
            }

            var rateViewModels = rates
                .Select(r => new RateViewModel(r)).ToList();
            // Placeholder with ID -1 goes to index 0 of the parent list only; it is inserted after
            // rateViewModels is built, so rateGroups never contains it.
            rateViewModels.Insert(0, new RateViewModel(new Rate { ID = -1, TypeID = rateType }));

            // rates is a deferred query, so it is enumerated again here and yields RateViewModel
            // instances separate from those in parentTaxes; this is why children are matched by ID
            // rather than by reference.
            rateGroups = rates
                .GroupBy(r => r.ParentID)
                .ToDictionary(g => g.Key, g => (IEnumerable<RateViewModel>)g.Select(r => new RateViewModel(r)).ToList());

            parentTaxes = new ObservableCollection<RateViewModel>(rateViewModels);
        }

        private void InitSelectedItem(Rate selectedRate)
        {
            // Writes the backing field directly, so construction raises no change and builds no
            // child list; with no current rate the empty entry is chosen, and an ID missing from
            // the list leaves the selection null.
            if (selectedRate == null)
            {
                selectedParentTax = ParentTaxes.First(t => t.EmptyRate);
                return;
            }
            selectedParentTax = ParentTaxes.Where(r => r.ID == selectedRate.ID).FirstOrDefault();
        }

        public void SetEmptyRate()
        {
            SelectedParentTax = ParentTaxes.First(t => t.EmptyRate);
        }

        private bool Exclude(Rate rate)
        {
            // Null counts as included; only IDs in excluded return false.
            if (rate == null)
            {
                return true;
            }

            if (excluded.Contains(rate.ID))
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            // Formats the selected rate, so Amount 20 and Letter А give "20% (літера А)"; with no
            // selection it returns an empty string.
            if (SelectedParentTax == null)
            {
                return string.Empty;
            }
            return $"{SelectedParentTax.Amount}% (літера {SelectedParentTax.Letter})";
        }
    }
}
