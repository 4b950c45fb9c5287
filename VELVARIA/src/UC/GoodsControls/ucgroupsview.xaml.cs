/*
 * Shows the current firm's goods groups in a grid. The grid has five column filter boxes, five
 * sort buttons, a free-text search box, per-row edit and delete buttons and bulk selection.
 * RefreshGrid loads groups from the group engine into GroupViewModel wrappers, keeps the full list
 * in AllGroup and publishes a ListCollectionView through Records, which the XAML binds through
 * DataContext = this. Column filters rebuild Records from AllGroup and sorting rebuilds it from
 * the current Records list; both then call UpdateFilter so the text search sits on top as a view
 * predicate. Deletion first checks whether any non-archived goods use the group, and bulk deletion
 * shares two flags so the "in use" message appears once and refused rows stay checked.
 */
using VELVARIA.Core;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using static VELVARIA.Helpers.CustomControls.SortButton;

namespace VELVARIA.UC.GoodsControls
{
    /// <summary>
    /// Логика взаимодействия для UCGroupsView.xaml
    /// </summary>
    public partial class UCGroupsView : UserControl, System.ComponentModel.INotifyPropertyChanged, Helpers.Interfaces.ILocalStorable
    {

        /// <summary>
        /// Key passed to the local storage factory; the resulting storage is shared with
        /// GridController and written by SaveStorage.
        /// </summary>
        private const string storageName = "GoodsGroupListView";
        /// <summary>
        /// Captured once in the constructor, so every load and in-use check uses the firm selected
        /// when this control was created.
        /// </summary>
        private readonly long currentFirmID;
        public GridController<GoodsGroup> GridController { get; }
        private readonly LocalStorage storage;
        /// <summary>
        /// Backing field for Records. It stays null until RefreshGrid first runs, which is why
        /// UpdateFilter returns early before that.
        /// </summary>
        private ListCollectionView _records;
        private IGoodsGroupEngine groupEngine;
        /// <summary>
        /// Assigned in UserControl_Loaded, so SortButton_OnSortStateChanged depends on the control
        /// having loaded.
        /// </summary>
        private List<SortButton> sortButtons;
        /// <summary>
        /// Reset to false before each single or bulk delete, so DeleteRecordByID shows the "in use"
        /// message at most once per operation.
        /// </summary>
        private bool deleteWarningIsShowed;
        /// <summary>
        /// Set when the "in use" message is shown; DeleteCheckRecordsBtn_Click reads it to re-check
        /// refused rows and then clears it.
        /// </summary>
        private bool hasDeleteWarning;
        /// <summary>
        /// Unfiltered rows from the last RefreshGrid. Column filtering always starts from this
        /// list, so narrowing one filter never compounds on an earlier result.
        /// </summary>
        private List<GroupViewModel> AllGroup { get; set; } = new List<GroupViewModel>();

        /// <summary>
        /// InitializeComponent must run first because the loops below subscribe to named controls
        /// it creates. Data is not loaded here; that waits for the Loaded event.
        /// </summary>
        public UCGroupsView()
        {
            InitializeComponent();
            // the column filters and sort buttons report through plain events, hooked here
            foreach (var filter in new[] { FilterName, FilterUnit, FilterRateVAT, FilterRateExcise, FilterComment })
                filter.OnFilterPropetyChanged += Filter_OnFilterPropetyChanged;
            foreach (var sort in new[] { SortName, SortUnit, SortRateVAT, SortRateExcise, SortComment })
                sort.OnSortStateChanged += SortButton_OnSortStateChanged;
            DataContext = this;
            // Requires a firm to be selected in the main window when this control is constructed.
            currentFirmID = MainHelper.Instance.MainWindowViewModel.FirmSelect.SelectedFirm.ID;
            storage = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage(storageName);
            GridController = new GridController<GoodsGroup>(GridID.GoodsGroup, storage);
            groupEngine = ServiceLocator.Get<IGoodsGroupEngine>();

        }

        /// <summary>
        /// Part of ILocalStorable; persists the storage that GridController was given.
        /// </summary>
        public void SaveStorage()
        {
            storage.Save();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reloads the firm's groups, wraps each in a GroupViewModel subscribed to
        /// IsSelectedChanged, and orders them by FirmID. OrderBy is stable, so the engine's order
        /// is kept within one FirmID. Replacing Records discards any column filter or sort state in
        /// the view, and the filter boxes are then rebuilt from the new rows.
        /// </summary>
        private void RefreshGrid()
        {
            List<GoodsGroup> groupList = groupEngine.GetRecords(currentFirmID);
            List<GroupViewModel> groupListTemp = new List<GroupViewModel>();

            foreach (var group in groupList)
                groupListTemp.Add(
                    new GroupViewModel
                    {
                        GroupObj = group
                    });

            groupListTemp.ForEach(rate => rate.IsSelectedChanged += Group_IsSelectedChanged);
            groupListTemp = groupListTemp.OrderBy(group => group.GroupObj.FirmID).ToList();

            AllGroup = groupListTemp;
            Records = new ListCollectionView(groupListTemp);

            // Only rows that are not system groups can be bulk-selected, so the select-all box is
            // hidden when every row is a system group.
            SelectAllChecker.Visibility = AllGroup.Any(r => r.IsNotSystemGroup) ? Visibility.Visible : Visibility.Collapsed;

            // Syncs the bulk-action border with the fresh rows; the argument is ignored.
            Group_IsSelectedChanged(true);
            LoadFilter();
        }

        /// <summary>
        /// Ignores its argument. It looks only at the current Records source list, so rows removed
        /// by a column filter do not count, while rows hidden only by the text search predicate
        /// still do. When nothing is selected it also unchecks select-all.
        /// </summary>
        private void Group_IsSelectedChanged(bool obj)
        {
            if ((Records.SourceCollection as List<GroupViewModel>).Any(g => g.IsSelected))
                SelectedFunctionBorder.Visibility = System.Windows.Visibility.Visible;
            else
            {
                SelectedFunctionBorder.Visibility = System.Windows.Visibility.Collapsed;
                SelectAllChecker.IsChecked = false;
            }
        }

        /// <summary>
        /// Builds one list of distinct display values per column from the current Records source.
        /// Each list is headed by an active all-items entry, which Filter_OnFilterPropetyChanged
        /// relies on finding. Names are added even when blank; blank unit, rate and comment values
        /// are skipped, so such rows are reachable only through the all-items option.
        /// </summary>
        private void LoadFilter()
        {
            List<GroupViewModel> groups = Records.SourceCollection as List<GroupViewModel>;

            List<FilterBoxItem> groupsFilter = new List<FilterBoxItem> { new FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBoxItem> unitsFilter = new List<FilterBoxItem> { new FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBoxItem> rateVATFilter = new List<FilterBoxItem> { new FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBoxItem> rateExciseFilter = new List<FilterBoxItem> { new FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBoxItem> commentFilter = new List<FilterBoxItem> { new FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };

            foreach (GroupViewModel group in groups)
            {
                var groupObj = group.GroupObj;
                // Rows without a GroupObj contribute no filter values.
                if (groupObj is null) continue;

                if (!groupsFilter.Any(p => p.DisplayName == groupObj.Name))
                    groupsFilter.Add(new FilterBoxItem { DisplayName = groupObj.Name });

                if (!unitsFilter.Any(p => p.DisplayName == groupObj.UnitInfo?.Name))
                {
                    if( !string.IsNullOrWhiteSpace(groupObj.UnitInfo?.Name))
                        unitsFilter.Add(new FilterBoxItem { DisplayName = groupObj.UnitInfo.Name });
                }

                if (!rateVATFilter.Any(p => p.DisplayName == groupObj.RateVATDisplayName) && !string.IsNullOrWhiteSpace(groupObj.RateVATDisplayName))
                {
                    rateVATFilter.Add(new FilterBoxItem { DisplayName = groupObj.RateVATDisplayName});
                }

                if (!rateExciseFilter.Any(p => p.DisplayName == groupObj.RateExciseDisplayName) && !string.IsNullOrWhiteSpace(groupObj.RateExciseDisplayName))
                    rateExciseFilter.Add(new FilterBoxItem { DisplayName = groupObj.RateExciseDisplayName});

                if (!commentFilter.Any(p => p.DisplayName == groupObj.Comment) && !string.IsNullOrWhiteSpace(groupObj.Comment))
                    commentFilter.Add(new FilterBoxItem { DisplayName = groupObj.Comment});
            }

            FilterName.FilterSource = groupsFilter;
            FilterUnit.FilterSource = unitsFilter;
            FilterRateVAT.FilterSource = rateVATFilter;
            FilterRateExcise.FilterSource = rateExciseFilter;
            FilterComment.FilterSource = commentFilter;
        }

        /// <summary>
        /// Installs the free-text search as the view's predicate. Name, unit name and comment are
        /// compared in lower case against the lowered text, while the rate display names are
        /// compared as they are. For example, typing "Milk" becomes "milk" and matches the name
        /// "Fresh milk". Empty or whitespace text lets every row through.
        /// </summary>
        private void UpdateFilter()
        {
            string _filterString = textFiler.Text.ToLower();
            if (_records == null) return;
            // Assigning Filter makes the ListCollectionView refresh itself, which is why every
            // rebuild of Records calls this method again.
            _records.Filter = e =>
            {
                GoodsGroup currentRecord = (e as GroupViewModel).GroupObj;

                if (string.IsNullOrWhiteSpace(_filterString))
                    return true;

                if (currentRecord is null) return false;

                if (currentRecord.Name.ToLower().Contains(_filterString)
                    || currentRecord.RateVATDisplayName.ToString().Contains(_filterString)
                    || (currentRecord.UnitInfo != null && currentRecord.UnitInfo.Name.ToString().ToLower().Contains(_filterString))
                    || currentRecord.RateExciseDisplayName.ToString().Contains(_filterString)
                    || (currentRecord.Comment != null && (currentRecord.Comment).ToString().ToLower().Contains(_filterString))
                    )
                    return true;

                return false;
            };
        }
        /// <summary>
        /// Each rebuild assigns a new view object rather than changing the old one, and the setter
        /// raises PropertyChanged so the bound grid switches to it.
        /// </summary>
        public ListCollectionView Records
        {
            get
            {
                return _records;
            }
            set
            {
                _records = value;
                OnPropertyChanged("Records");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reapplies the text search on every key release.
        /// </summary>
        private void Filter_KeyUP(object sender, KeyEventArgs e)
        {
            UpdateFilter();
        }

        private void btnNewGroup_Click(object sender, RoutedEventArgs e)
        {
            // The grid is reloaded only when the dialog result is true.
            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(new EditGroupViewModel()).Value)
                RefreshGrid();
        }

        /// <summary>
        /// Ignores its arguments and chains five stages: name, unit, VAT, excise and comment. Each
        /// stage either passes the previous list through, when its all-items entry is active, or
        /// appends the rows equal to each active entry in turn. For example, with unit entries "kg"
        /// then "pcs" active, the kg rows come first and the pcs rows follow. The result therefore
        /// follows AllGroup order grouped by filter entry, and an earlier column sort is not kept.
        /// </summary>
        private void Filter_OnFilterPropetyChanged(object arg1, List<string> arg2)
        {
            var stepFilterList1 = new List<GroupViewModel>();

            // First() needs an all-items entry in the source, which LoadFilter always puts first.
            if (FilterName.FilterSource.Where(f => f.AllItemsFilterOption == true).First().Activate)
                stepFilterList1.AddRange(AllGroup);
            else
                FilterName.FilterSource.Where(x => x.Activate == true).ToList().ForEach(x =>
                {
                    stepFilterList1.AddRange(AllGroup.Where(g => g.GroupObj.Name.ToString() == x.DisplayName));
                });

            var stepFilterList2 = new List<GroupViewModel>();
            if (FilterUnit.FilterSource.Where(f => f.AllItemsFilterOption == true).First().Activate)
                stepFilterList2.AddRange(stepFilterList1);
            else
                FilterUnit.FilterSource.Where(x => x.Activate == true).ToList().ForEach(x =>
                {
                    stepFilterList2.AddRange(stepFilterList1.Where(g => g.GroupObj.UnitInfo?.Name == x.DisplayName));
                });

            var stepFilterList3 = new List<GroupViewModel>();
            if (FilterRateVAT.FilterSource.Where(f => f.AllItemsFilterOption == true).First().Activate)
                stepFilterList3.AddRange(stepFilterList2);
            else
                FilterRateVAT.FilterSource.Where(x => x.Activate == true).ToList().ForEach(x =>
                {
                    stepFilterList3.AddRange(stepFilterList2.Where(g => g.GroupObj.RateVATDisplayName == x.DisplayName));
                });

            var stepFilterList4 = new List<GroupViewModel>();
            if (FilterRateExcise.FilterSource.Where(f => f.AllItemsFilterOption == true).First().Activate)
                stepFilterList4.AddRange(stepFilterList3);
            else
                FilterRateExcise.FilterSource.Where(x => x.Activate == true).ToList().ForEach(x =>
                {
                    stepFilterList4.AddRange(stepFilterList3.Where(g => g.GroupObj.RateExciseDisplayName == x.DisplayName));
                });

            var stepFilterList5 = new List<GroupViewModel>();
            if (FilterComment.FilterSource.Where(f => f.AllItemsFilterOption == true).First().Activate)
                stepFilterList5.AddRange(stepFilterList4);
            else
                FilterComment.FilterSource.Where(x => x.Activate == true).ToList().ForEach(x =>
                {
                    stepFilterList5.AddRange(stepFilterList4.Where(g => g.GroupObj.Comment == x.DisplayName));
                });

            // Only rows surviving all five stages remain in the new view's source.
            Records = new ListCollectionView(stepFilterList5);

            // The new view has no predicate yet, so the text search is reapplied.
            UpdateFilter();
        }

        /// <summary>
        /// Sorts the current Records source, so active column filters are kept. Rows are ordered
        /// first by FirmID and then by the chosen column; because OrderBy is stable, ties keep the
        /// FirmID order. WithoutSort leaves plain FirmID order.
        /// </summary>
        private void SortButton_OnSortStateChanged(SortButton.SortOption obj)
        {
            var objSources = Records.SourceCollection as List<GroupViewModel>;

            objSources = objSources.OrderBy(g => g.GroupObj.FirmID).ToList();

            switch (obj.Name)
            {
                case "SortName":
                    if (obj.SortState != SortButton.SortState.WithoutSort)
                        objSources = obj.SortState == SortButton.SortState.Ascending ? objSources.OrderBy(g => g.GroupObj.Name).ToList() : objSources.OrderByDescending(g => g.GroupObj.Name).ToList();
                    break;
                case "SortUnit":
                    if (obj.SortState != SortButton.SortState.WithoutSort)
                        objSources = obj.SortState == SortButton.SortState.Ascending ? objSources.OrderBy(g => g.GroupObj.UnitInfo).ToList() : objSources.OrderByDescending(g => g.GroupObj.UnitInfo).ToList();
                    break;
                case "SortRateVAT":
                    if (obj.SortState != SortButton.SortState.WithoutSort)
                        objSources = obj.SortState == SortButton.SortState.Ascending ? objSources.OrderBy(g => g.GroupObj.RateVATDisplayName).ToList() : objSources.OrderByDescending(g => g.GroupObj.RateVATDisplayName).ToList();
                    break;
                case "SortRateExcise":
                    if (obj.SortState != SortButton.SortState.WithoutSort)
                        objSources = obj.SortState == SortButton.SortState.Ascending ? objSources.OrderBy(g => g.GroupObj.RateExciseDisplayName).ToList() : objSources.OrderByDescending(g => g.GroupObj.RateExciseDisplayName).ToList();
                    break;
                case "SortComment":
                    if (obj.SortState != SortButton.SortState.WithoutSort)
                        objSources = obj.SortState == SortButton.SortState.Ascending ? objSources.OrderBy(g => g.GroupObj.Comment).ToList() : objSources.OrderByDescending(g => g.GroupObj.Comment).ToList();
                    break;
                default:
                    break;
            }

            // Resets every other button so only one column shows a sort direction at a time.
            foreach (var sortButton in sortButtons)
            {
                if (sortButton.Name == obj.Name) continue;
                sortButton.SetDefaultState();
            }
            // A new view is created, so the text search must be reapplied right after.
            Records = new ListCollectionView(objSources);
            UpdateFilter();
        }

        /// <summary>
        /// Sets IsSelected to true on every non-system row of the current Records source, then
        /// updates the bulk-action border.
        /// </summary>
        private void SelectAllChecker_Unchecked(object sender, RoutedEventArgs e)
        {
            var objSources = Records.SourceCollection as List<GroupViewModel>;

            objSources?.Where(rate => rate.IsNotSystemGroup).ToList().ForEach(rate => rate.IsSelected = true);
            Group_IsSelectedChanged(true);
        }

        /// <summary>
        /// Loads data before building the sort button list; both happen only once the visual tree
        /// exists.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshGrid();
            sortButtons = new List<SortButton>()
            {
                SortName,
                SortUnit,
                SortRateExcise,
                SortRateVAT,
                SortComment
            };
        }

        /// <summary>
        /// Puts every column filter back on its all-items option, then calls only UpdateFilter;
        /// Records itself is not rebuilt here.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            FilterName.ResetByDefaultAllOption();
            FilterUnit.ResetByDefaultAllOption();
            FilterRateExcise.ResetByDefaultAllOption();
            FilterRateVAT.ResetByDefaultAllOption();
            FilterComment.ResetByDefaultAllOption();
            UpdateFilter();
        }

        private void DeleteRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the group ID, whose string form is parsed as a Guid below.
            object tagId = (sender as Button).Tag;

            if (LANLARELMessageBox.ShowYesNo("Видалити групу?", "", "Видалити", "Відмінити", MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Clearing the flag lets a refused delete show its message.
            deleteWarningIsShowed = false;
            DeleteRecordByID(new Guid(tagId.ToString()));
            RefreshGrid();
        }

        /// <summary>
        /// Refuses to delete a group that any non-archived goods item of this firm references; in
        /// that case it shows the message once and returns. Otherwise it asks the engine to delete
        /// the group. If that throws and the base exception message contains "FOREIGN KEY", the
        /// group is archived instead by stamping ArchiveDate and updating it. Any other exception
        /// is caught without further action.
        /// </summary>
        private void DeleteRecordByID(Guid groupId)
        {
            bool isUse = ServiceLocator.Get<IGoodsEngine>().GetGoods(currentFirmID, false)
                   .Any(g => g.IsArchived == false && g.GoodsGroupID == groupId);

            if (isUse)
            {
                if (deleteWarningIsShowed == false)
                {
                    deleteWarningIsShowed = true;
                    LANLARELMessageBox.ShowOK("Група не може бути видалена,\nякщо використовується у картці номенклатури.\nОберіть іншу групу у картці номенклатури\nта повторіть видалення");
                    hasDeleteWarning = true;
                }
                return;
            }

            // Looked up in AllGroup, so the group is found even when a column filter hides it.
            var groupVM = AllGroup.Where(g => g.GroupObj.ID == groupId).FirstOrDefault();

            var group = groupVM.GroupObj;

            if (groupVM != null)
                try
                {
                    groupEngine.DeleteRecord(group);
                }
                catch (Exception ex)
                {
                    if (ex.GetBaseException().Message.Contains("FOREIGN KEY"))
                    {
                        group.ArchiveDate = DateTime.Now;
                        groupEngine.UpdateRecord(group);
                    }
                }
        }

        /// <summary>
        /// Finds the row in the current Records source by the Guid in the button's Tag, then opens
        /// the dialog in Edit mode. The grid is reloaded only if the dialog returns true.
        /// </summary>
        private void EditRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            Button source = sender as Button;
            object tagId = source.Tag;
            var groupVM = (Records.SourceCollection as List<GroupViewModel>).Where(r => r.GroupObj.ID == new Guid(tagId.ToString())).FirstOrDefault();
            
            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(new EditGroupViewModel(groupVM.GroupObj, ViewMode.Edit)).Value)
                RefreshGrid();
        }

        /// <summary>
        /// Clears selection on non-system rows only, then hides the bulk-action border.
        /// </summary>
        private void SetAllSelectedFalseBtn_Click(object sender, RoutedEventArgs e)
        {
            var objSources = Records.SourceCollection as List<GroupViewModel>;

            objSources?.Where(group => group.IsNotSystemGroup)?.ToList().ForEach(group => group.IsSelected = false);

            Group_IsSelectedChanged(false);
        }

        /// <summary>
        /// Deletes every selected non-system row in the current Records source. hasCheckGroup is a
        /// deferred query over the old wrapper list; it is evaluated only after RefreshGrid,
        /// against those old objects, which still hold their selection. When some group was
        /// refused, new rows whose ID matches a previously selected row are checked again.
        /// </summary>
        private void DeleteCheckRecordsBtn_Click(object sender, RoutedEventArgs e)
        {
            if (LANLARELMessageBox.ShowYesNo("Видалити обрані групи?", "", "Видалити", "Відмінити", MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var objSources = Records.SourceCollection as List<GroupViewModel>;
            var hasCheckGroup = objSources.Where(r => r.IsSelected);

            deleteWarningIsShowed = false;
            foreach (var v in objSources)            
            {
                // System groups are skipped even when selected.
                if (v.IsSelected && v.IsNotSystemGroup)
                {
                    DeleteRecordByID(v.GroupObj.ID);
                }
            }

            // Reloading drops deleted rows and shows archived changes, but it also creates fresh
            // wrappers that are all unselected.
            RefreshGrid();
            if (hasDeleteWarning)
            {
                foreach (var groupRow in Records.SourceCollection as List<GroupViewModel>)
                {
                    foreach (var gr in hasCheckGroup)
                    {
                        if (groupRow.GroupObj.ID == gr.GroupObj.ID)
                        {
                            groupRow.IsSelected = true;
                        }
                    }
                    
                }
                hasDeleteWarning = false;
            }
        }

        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's current selection rather than the button Tag used by the edit
            // button.
            GoodsGroup group = (RatesGrid.SelectedItem as GroupViewModel).GroupObj;

            if (group is null) return;

            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(new EditGroupViewModel(group)).Value)
                RefreshGrid();
        }
    }
}
