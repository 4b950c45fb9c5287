/*
 * Loads the business units of the current firm for the current user into a filterable, sortable
 * list, with each unit wrapped in a GOSettingsViewModel. Initialization loads the units once,
 * guarded by NeedInitialization, and publishes both the view (GoList) and the list of unit names
 * for the search box. Setting SearchedQuery reinstalls the view's filter. Sorting replaces the
 * view with a reordered one and applies the filter again. The update command calls
 * MainData.UpdateGOAndRROByUser, sets NeedInitialization back to true and reloads everything under
 * a wait box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.SortButton;
using VELVARIA.MainHelpers;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using System;

namespace VELVARIA.ViewModels.Settings
{
    public class FirmSettingsViewModel : ViewModelBase
    {
        #region Const

        #endregion
        #region Private Fields

        /// <summary>
        /// Backing view over the GOSettingsViewModel list; it stays null until Initialization runs,
        /// which is why UpdateFilter checks it before setting a filter.
        /// </summary>
        private ListCollectionView goList;
        private List<string> searchBoxItems = new List<string>();
        private string searchedQuery = string.Empty;
       
        /// <summary>
        /// Guard flag for Initialization: while it is true, the next call reloads the list and
        /// clears the flag, so later calls do nothing until something sets it back to true, as
        /// UpdateGo does.
        /// </summary>
        public bool NeedInitialization = true;

        #endregion
        #region External Properties

        #endregion
        #region Computed And Getter Properties

        public ListCollectionView GoList
        {
            get => goList;
            private set => SetField(ref goList, value);
        }

        public List<string> SearchBoxItems
        {
            get => searchBoxItems;
            set => SetField(ref searchBoxItems, value);
        }
        #endregion
        #region Public Fields

        #endregion

        #region Commands
        public ICommand UpdateGOCommand { get; }
        public ICommand SortChangedCommand { get; }
        #endregion

        #region Constructors
        public FirmSettingsViewModel()
        {
            NeedInitialization = true;
            SortChangedCommand = new RelayCommand(SortChanged);
            UpdateGOCommand = new RelayCommand(UpdateGo);
        }
        #endregion

        #region Properties

        #region Ready Binders

        #endregion


        /// <summary>
        /// Runs inside the wait box in a fixed order: MainData.UpdateGOAndRROByUser first, then the
        /// flag is reset so that Initialization reloads instead of returning early, then the whole
        /// view model is refreshed. Any exception from these steps is shown in a message box
        /// instead of being propagated.
        /// </summary>
        private void UpdateGo()
        {
            MainData.RunActionWithWaitBox(() =>
                {
                    try
                {
                    MainData.UpdateGOAndRROByUser();
                    NeedInitialization = true;
                    Initialization();
                    RefreshEntireViewModel();
                }
                catch (Exception ex)
                {
                    LANLARELMessageBox.Show(ex.Message);
                }
                }, "Оновлення списку господарських одиниць");
        }

        #region Methods
        /// <summary>
        /// Setting the query at once rebuilds the filter on GoList, so each change bound to this
        /// property filters the view again.
        /// </summary>
        public string SearchedQuery
        {
            get => searchedQuery;
            set
            {
                SetField(ref searchedQuery, value);
                UpdateFilter();
            }
        }

        private void UpdateFilter()
        {
            // A null query is replaced by an empty one; this goes through the setter, which runs
            // UpdateFilter once more with the empty string before this call continues.
            if (SearchedQuery == null) SearchedQuery = string.Empty;
            var _filterString = SearchedQuery.ToLower();

            if (goList == null)
                return;
            // Items that are not GOSettingsViewModel are hidden, and a blank query shows all
            // items. Otherwise a record matches when its model name contains the query, ignoring
            // case. Example: the query "Store" becomes "store" and matches the name "Main STORE 2"
            // through the OrdinalIgnoreCase IndexOf check. A record with a null name never matches
            // a non-blank query.
            GoList.Filter = e =>
            {
                var record = e as GOSettingsViewModel;
                if (record == null)
                    return false;
                if (string.IsNullOrWhiteSpace(_filterString))
                    return true;
                if (record.Model.Name != null)
                {
                    if (record.Model.Name.Contains(_filterString) ||
                    record.Model.Name.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;

                }
                return false;
            };
        }

        /// <summary>
        /// Only SortOption parameters are handled. The list is first ordered by GOName ascending,
        /// so WithoutSort also gives ascending order; Ascending or Descending then order by GOName
        /// again in the chosen direction.
        /// </summary>
        private void SortChanged(object p)
        {
            if (p is SortOption option)
            {
                // Expects the source collection to be a List<GOSettingsViewModel>, as
                // Initialization and earlier sorts create it; this local name hides the goList
                // field.
                var goList = GoList.SourceCollection as List<GOSettingsViewModel>;
                goList = goList.OrderBy(g=>g.GOName).ToList();
                if (option.SortState != SortState.WithoutSort)
                {
                    goList = option.SortState == SortState.Ascending
                        ? goList.OrderBy(g => g.GOName).ToList()
                        : goList.OrderByDescending(g => g.GOName).ToList();
                }

                // A new view is built, so the current search filter is applied to it again.
                GoList = new ListCollectionView(goList);
                UpdateFilter();
            }
        }
        /// <summary>
        /// Returns the user's business units that belong to firmID. When the selected firm's EDRPOU
        /// or the current register's firm id equals the hard-coded value, the result is narrowed
        /// further to the two units with IDs 333418 and 333422.
        /// </summary>
        private List<BusinessUnit> GetBusinessUnits(string userID, long firmID)
        {

            var buEngine = ServiceLocator.Get<BusinessUnitEngine>();
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" || LANLAREL.LANLARELApi.CurrentRegister.FirmId == 34554363L)
            {
                return buEngine.GetBusinessUnitsByUserID(userID).Where(b => (b.FirmID == firmID && (b.ID == 333418L || b.ID == 333422L))).ToList();
            }
            else
            {
                return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID).ToList();
            }
        }
        /// <summary>
        /// Clears the flag before loading, so a second call returns at once. Each business unit
        /// becomes one GOSettingsViewModel, and the search box gets their names in the same order.
        /// A new GoList view replaces the old one and starts without the previous view's filter.
        /// </summary>
        public void Initialization()
        {
            if (!NeedInitialization)
            {
                return;
            }
            
           NeedInitialization = false;;
            var firmEngine = ServiceLocator.Get<IFirmEngine>();

            var businessUnits = GetBusinessUnits(MainHelper.Instance.UserID, LANLAREL.LANLARELApi.CurrentRegister.FirmId); 
            var goSettingListModels = new List<GOSettingsViewModel>();
            foreach (var bu in businessUnits)
            {
                goSettingListModels.Add(new GOSettingsViewModel(bu));
            }
            SearchBoxItems = goSettingListModels.Select(g=>g.GOName).ToList();
            GoList = new ListCollectionView(goSettingListModels);
        }

        #endregion
        #endregion
    }
}
