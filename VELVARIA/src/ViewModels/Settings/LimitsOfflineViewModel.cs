/*
 * Lists offline information for the Rro records that the current user can reach in the current
 * firm, filterable by business unit and by fiscal number. The constructor resolves the engines and
 * runs Init. Init loads the business units and fetches their Rro grouped by unit. It then builds
 * the GO filter options, with an all-entry first, and wraps every Rro in a RroOfflineInfoViewModel
 * inside Records. FilterChanged and SearchedQuery both lead to UpdateFilter, which reinstalls the
 * Records filter and narrows SearchBoxItems to the Rro of the selected units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using VELVARIA.MainHelpers;
using QRCoder;

namespace VELVARIA.ViewModels.Settings
{
    public class LimitsOfflineViewModel : ViewModelBase
    {
        public LimitsOfflineViewModel()
        {
            buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            rroEngine = ServiceLocator.Get<IRroEngine>();
            userEngine = ServiceLocator.Get<IUserEngine>();
            FilterChangedCommand = new RelayCommand(FilterChanged);
            Init();
        }

        private IBusinessUnitEngine buEngine { get; }
        private IRroEngine rroEngine { get; }
        private IUserEngine userEngine { get; }

        /// <summary>
        /// Both values are read on each access, so they follow whichever user and register are
        /// current at call time.
        /// </summary>
        private string userID => MainHelper.Instance.UserID;
        private long firmID => LANLARELApi.CurrentRegister.FirmId;

        private ListCollectionView _records;
        private List<FilterBoxItem> filterGOList = new List<FilterBoxItem>();
        private List<Rro> searchBoxItems = new List<Rro>();
        /// <summary>
        /// Every Rro that Init loaded for the listed business units; SearchBoxItems is either this
        /// list or a per-unit subset of it.
        /// </summary>
        private List<Rro> allrro = new List<Rro>();
        private string searchedQuery = string.Empty;
        /// <summary>
        /// Display names chosen in the GO filter box; an empty list, or one that contains the
        /// all-entry text, means no unit restriction.
        /// </summary>
        private List<string> selectedGoFilterValues = new List<string>();
        public ICommand FilterChangedCommand { get; }

        public string SearchedQuery
        {
            get => searchedQuery;
            set
            {
                SetField(ref searchedQuery, value);
                UpdateFilter();
            }
        }

        public List<Rro> SearchBoxItems
        {
            get => searchBoxItems;
            set => SetField(ref searchBoxItems, value);
        }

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
        /// Only a List&lt;string&gt; parameter is accepted; it replaces the whole selection, and
        /// the filter is rebuilt at once.
        /// </summary>
        private void FilterChanged(object p)
        {
            if (p is List<string> list)
            {
                selectedGoFilterValues = list;
                UpdateFilter();
            }
        }

        private void UpdateFilter()
        {
            if (SearchedQuery == null) SearchedQuery = string.Empty;
            // The query is lowercased, every "фн" substring is removed and the result is trimmed,
            // so typing "ФН 123" becomes "фн 123", then " 123", and searches for "123".
            var _filterString = SearchedQuery.ToLower().Replace("фн", "").Trim();

            if (_records == null)
                return;
            // A record passes only if its BuName is among the selected units, unless the selection
            // is empty or holds the all-entry. For a non-blank query, its FiscalNumber must also
            // contain the query, ignoring case. Records with a null FiscalNumber are hidden
            // whenever a query is typed.
            _records.Filter = e =>
            {
                var record = e as RroOfflineInfoViewModel;
                if (record == null)
                    return false;
                if (selectedGoFilterValues != null && selectedGoFilterValues.Count() > 0 && !selectedGoFilterValues.Contains("Всі ГО") &&
                    !selectedGoFilterValues.Contains(record.BuName))
                    return false;
                if (string.IsNullOrWhiteSpace(_filterString))
                    return true;
                if (record.FiscalNumber!=null)
                {
                    if (record.FiscalNumber.Contains(_filterString) ||
                    record.FiscalNumber.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                return false;
            };

            // The search box suggestions follow the unit selection: for each selected name, the
            // Rro with that BuName are appended in selection order; otherwise the full list is
            // offered. This step comes after the null check on _records, so it only runs once
            // Records exists.
            if (selectedGoFilterValues.Count > 0 && !selectedGoFilterValues.Contains("Всі ГО"))
            {
                List<Rro> selectedRroList = new List<Rro>();
                foreach (var go in selectedGoFilterValues)
                {
                    selectedRroList.AddRange(allrro.Where(r=>r.BuName==go));
                }
                SearchBoxItems = selectedRroList;
            }
            else
                SearchBoxItems = allrro;

        }

        /// <summary>
        /// Same selection rule as FirmSettingsViewModel.GetBusinessUnits: the user's units in the
        /// current firm, narrowed to IDs 333418 and 333422 when the selected firm's EDRPOU or the
        /// register's firm id matches the hard-coded value.
        /// </summary>
        private List<BusinessUnit> GetBusinessUnits()
        {
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363L)
            {
                return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID && (b.ID == 333418L || b.ID == 333422L)).ToList();
            }
            else
            {
                return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID).ToList();

            }
        }
         /// <summary>
         /// Fetches the Rro of the given firms for the user and groups them into a dictionary keyed
         /// by BusinessUnitID. Under the same hard-coded firm condition, only Rro of units 333418
         /// and 333422 are kept. Units with no Rro get no key, so callers check ContainsKey before
         /// reading.
         /// </summary>
         private Dictionary<long, List<Rro>> GetGroupedRro(long[] firms)
        {
            var groupedRroByBu = new Dictionary<long, List<Rro>>();
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363L)
            {
                groupedRroByBu = rroEngine.GetRroByFirm(firms, userID, true, true)
                    .Where(t=>t.BusinessUnitID==333418L || t.BusinessUnitID == 333422L)
                    .GroupBy(r => r.BusinessUnitID)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            else
            {
               groupedRroByBu = rroEngine.GetRroByFirm(firms, userID, true, true)
                    .GroupBy(r => r.BusinessUnitID)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            return groupedRroByBu;
        }

        private void Init()
        {
            var goName = new List<string>();
            allrro = new List<Rro>();
            goName.Add("Всі ГО");
            var businessUnits = GetBusinessUnits(); 
            // Distinct firm ids of the loaded units. Because GetBusinessUnits keeps only units of
            // firmID, this is a single id, or empty when no units were found.
            var selectedBU = businessUnits.Select(sh => sh.FirmID).GroupBy(g=>g).Select(g=>g.Key).ToArray();
            var groupedRroByBU = GetGroupedRro(selectedBU);
            // Walks the units in load order, so allrro is grouped by unit in that order. Rro whose
            // unit is not in the list are not added, even though GetRroByFirm returned them.
            foreach (var bu in businessUnits)
            {
                goName.Add(bu.Name);
                if (groupedRroByBU.ContainsKey(bu.ID))
                {
                    allrro.AddRange(groupedRroByBU[bu.ID]);

                }
            }
            var goFilterItems = new List<FilterBoxItem>();
            // Entries whose name starts with the all-entry text start activated and are marked as
            // the all-items option; every other unit name starts deactivated.
            foreach (var name in goName)
            {
                if (name.StartsWith("Всі ГО"))
                {
                    goFilterItems.Add(new FilterBoxItem { Activate = true, AllItemsFilterOption = true, DisplayName = name});
                }
                else
                {
                    goFilterItems.Add(new FilterBoxItem { Activate = false, DisplayName = name});

                }
            }

            SearchBoxItems = allrro;
            FilterGOList = goFilterItems;
            var rroViewList = new List<RroOfflineInfoViewModel>();
            allrro.ForEach(r => { rroViewList.Add(new RroOfflineInfoViewModel(r)); });
            // Records is built last from wrappers around allrro; no filter is set here, so every
            // record shows until UpdateFilter runs.
            Records = new ListCollectionView((IList)rroViewList);
        }
    }
}
