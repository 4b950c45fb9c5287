/*
 * Builds a settings screen that lists the cash registers of the current user's business units,
 * lets the user filter them by unit and fiscal number, and switches automatic shift closing on or
 * off for all of them at once. The constructor resolves the two engines and calls Init, which
 * loads the units and registers, then fills the unit filter list, the search-box source and the
 * Records view. UpdateFilter runs whenever the search text or the chosen units change, and it
 * rebuilds both the view filter and SearchBoxItems. ActivateAll works on the RroViewModel list
 * that Init put behind Records.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Settings
{
    public class AutoCloseShiftsViewModel : ViewModelBase
    {
        IBusinessUnitEngine buEngine { get; }
        IRroEngine rroEngine { get; }
        /// <summary>
        /// Read from the global helpers on every access, so they follow the current user and
        /// register rather than values captured at construction.
        /// </summary>
        string userID => MainHelper.Instance.UserID;
        long firmID => LANLARELApi.CurrentRegister.FirmId;
        private ListCollectionView _records;
        public ICommand FilterChangedCommand { get; }
        public ICommand ActivateAllCommand { get; }

        List<FilterBoxItem> filterGOList = new List<FilterBoxItem>();

        /// <summary>
        /// The button label also serves as the toggle state: ActivateAll and Init compare against
        /// this exact text.
        /// </summary>
        string activateBtnText = "Активувати для всіх кас";
        public string ActivateBtnText
        {
            get => activateBtnText;
            set => SetField(ref activateBtnText, value);
        }

        string searchedQuery = string.Empty;
        public string SearchedQuery
        {
            get => searchedQuery;
            set
            {
                SetField(ref searchedQuery, value);
                // Any change to the search text, including an assignment from UpdateFilter itself,
                // reapplies the filter at once.
                UpdateFilter();
            }
        }


        List<Rro> searchBoxItems = new List<Rro>();
        public List<Rro> SearchBoxItems
        {
            get => searchBoxItems;
            set
            {
                SetField(ref searchBoxItems, value);
            }
        }
        /// <summary>
        /// Master list of every register loaded by Init, kept so UpdateFilter can rebuild
        /// SearchBoxItems from it.
        /// </summary>
        List<Rro> allrro = new List<Rro>();

        public ListCollectionView Records
        {
            get => _records;
            set => SetField(ref _records, value);
        }
        public List<FilterBoxItem> FilterGOList
        {
            get => filterGOList;
            set => SetField(ref filterGOList, value);
        }
        /// <summary>
        /// Display names chosen in the unit filter; an empty list or one containing "Всі ГО" means
        /// no unit restriction.
        /// </summary>
        List<string> selectedGoFilterValues = new List<string>();
        public AutoCloseShiftsViewModel()
        {
            buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            rroEngine = ServiceLocator.Get<IRroEngine>();
            FilterChangedCommand = new RelayCommand(FilterChanged);
            ActivateAllCommand = new RelayCommand(ActivateAll);
            Init();
        }

        /// <summary>
        /// Flips IsActiveAutoClose on every register in the view's source list, not only those the
        /// filter shows, then swaps the label so the next click does the reverse.
        /// </summary>
        void ActivateAll()
        {
            // Records wraps the List<RroViewModel> built in Init; if it wraps anything else, the
            // click does nothing.
            if (Records.SourceCollection is List<RroViewModel> records)
            {
                if (ActivateBtnText == "Активувати для всіх кас")
                {
                    records.ForEach(r =>
                    {
                        if (!r.IsActiveAutoClose)
                        {
                            r.IsActiveAutoClose = true;
                        }
                    });
                    ActivateBtnText = "Вимкнути для всіх кас";
                }
                else
                {
                    records.ForEach(r =>
                    {
                        if (r.IsActiveAutoClose)
                        {
                            r.IsActiveAutoClose = false;
                        }
                    });
                    ActivateBtnText = "Активувати для всіх кас";
                }
            }
        }

        /// <summary>
        /// Arguments that are not a List&lt;string&gt; are ignored and leave the current unit
        /// selection in place.
        /// </summary>
        void FilterChanged(object p)
        {
            if (p is List<string> filterList)
            {
                selectedGoFilterValues = filterList;
                UpdateFilter();
            }
        }


        void UpdateFilter()
        {
            // Going through the property setter re-enters UpdateFilter once with an empty string
            // before this call continues.
            if (SearchedQuery == null)
            {
                SearchedQuery = string.Empty;
            }
            // Lowercases the query, then removes "фн" and trims, so a typed prefix is dropped: "ФН
            // 4000123" becomes "4000123".
            string _filterString = SearchedQuery.ToLower().Replace("фн", "").Trim();
            if (_records == null)
            {
                return;
            }
            // Assigning a new predicate makes the collection view re-evaluate every item, so the
            // lambda captures the current query and unit selection.
            _records.Filter = e =>
            {
                if (!(e is RroViewModel item))
                {
                    return false;
                }

                // Фильтр по ГО — если выбраны ГО и данный rro не из них, скрываем
                if (selectedGoFilterValues != null && selectedGoFilterValues.Count() > 0 && !selectedGoFilterValues.Contains("Всі ГО") && !selectedGoFilterValues.Contains(item.BuName))
                    return false;

                // An empty query shows every register that passed the unit check.
                if (string.IsNullOrWhiteSpace(_filterString))
                {
                    return true;
                }
                if (item.FiscalNumber != null)
                {

                    // Case-insensitive substring match anywhere in the fiscal number; registers
                    // with no fiscal number never match a non-empty query.
                    if (item.FiscalNumber.Contains(_filterString) || item.FiscalNumber.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }


                return false;
            };
            // Narrows the search-box items to the registers of the selected units, grouped in the
            // order the units were selected.
            if (selectedGoFilterValues.Count > 0 && !selectedGoFilterValues.Contains("Всі ГО"))
            {
                List<Rro> filteredRros = new List<Rro>();
                foreach (var go in selectedGoFilterValues)
                {
                    filteredRros.AddRange(allrro.Where(r => r.BuName == go));
                }
                SearchBoxItems = filteredRros;
            }
            else
            {
                SearchBoxItems = allrro;
            }
        }

        /// <summary>
        /// Returns the user's business units in the current firm; when the selected firm's EDRPOU
        /// or the register's firm id equals the hard-coded value, only the two listed unit IDs are
        /// kept.
        /// </summary>
        List<BusinessUnit> GetBusinessUnits()
        {
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" ||
                LANLARELApi.CurrentRegister.FirmId == 34554363)
            {
                return buEngine.GetBusinessUnitsByUserID(userID)
                    .Where(b => b.FirmID == firmID && (b.ID == 333418 || b.ID == 333422))
                    .ToList();
            }

            return buEngine.GetBusinessUnitsByUserID(userID)
                .Where(b => b.FirmID == firmID)
                .ToList();
        }

        /// <summary>
        /// Loads the registers of the given firms for the user and groups them by business unit ID,
        /// applying the same two-unit restriction as GetBusinessUnits under the same firm
        /// condition.
        /// </summary>
        Dictionary<long, List<Rro>> GetGroupedRro(long[] firms)
        {
            var groupedRro = new Dictionary<long, List<Rro>>();

            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" ||
                LANLARELApi.CurrentRegister.FirmId == 34554363)
            {
                groupedRro = rroEngine.GetRroByFirm(firms, userID, true, true)
                  .Where(t => t.BusinessUnitID == 333418 || t.BusinessUnitID == 333422)
                  .GroupBy(r => r.BusinessUnitID)
                  .ToDictionary(g => g.Key, g => g.ToList());
            }
            else
            {
                groupedRro = rroEngine.GetRroByFirm(firms, userID, true, true)
               .GroupBy(r => r.BusinessUnitID)
               .ToDictionary(g => g.Key, g => g.ToList());
            }
            return groupedRro;
        }

        void Init()
        {
            List<string> goNames = new List<string>();
            allrro = new List<Rro>();
            goNames.Add("Всі ГО");
            var bUnits = GetBusinessUnits();
            // Distinct firm IDs of the loaded units are passed to GetGroupedRro.
            var firms = bUnits.GroupBy(sh => sh.FirmID)
                          .Select(g => g.Key)
                          .ToArray();
            var grouped = GetGroupedRro(firms);
            // Only registers whose unit is in bUnits reach allrro, ordered unit by unit; units
            // with no registers still get a filter entry.
            foreach (var bu in bUnits)
            {
                goNames.Add(bu.Name);
                if (grouped.ContainsKey(bu.ID))
                {
                    allrro.AddRange(grouped[bu.ID]);
                }
            }

            List<FilterBoxItem> _listOfGO = new List<FilterBoxItem>();

            foreach (var go in goNames)
            {
                // Only the "Всі ГО" entry starts active and is marked as the all-items option, so
                // the filter opens unrestricted.
                if (go.StartsWith("Всі ГО"))
                {
                    _listOfGO.Add(new FilterBoxItem
                    {
                        Activate = true,
                        AllItemsFilterOption = true,
                        DisplayName = go
                    });
                }
                else
                {
                    _listOfGO.Add(new FilterBoxItem
                    {
                        Activate = false,
                        DisplayName = go
                    });
                }
            }

            SearchBoxItems = allrro;
            FilterGOList = _listOfGO;
            var rroViewList = new List<RroViewModel>();
            allrro.ForEach(r => rroViewList.Add(new RroViewModel(r)));
            // The label offers activation if at least one register is off; when all are on, or the
            // list is empty, it offers switching off.
            if (rroViewList.Any(r => r.IsActiveAutoClose == false))
            {
                ActivateBtnText = "Активувати для всіх кас";
            }
            else
            {
                ActivateBtnText = "Вимкнути для всіх кас";
            }
            // Records is assigned last, after every list it relies on is filled.
            Records = new ListCollectionView(rroViewList);
        }
    }
}
