/*
 * Shows the selected firm's rates in a grid that the user can filter by column, search by text,
 * sort, edit, create and delete. RefreshGrid loads rates from the rate engine into AllRates, wraps
 * them in a view and rebuilds the column filter lists. A column filter change narrows AllRates
 * into a fresh view, a sort reorders whatever list the view holds, and both then call UpdateFilter
 * so the text search applies to the new view. Deleting a rate archives it instead when any goods
 * still use it, and either way clears the groups that point to it.
 */
using VELVARIA.Core;
using VELVARIA.Core.DataAccess;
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

namespace VELVARIA.UC.GoodsControls
{
    /// <summary>
    /// Логика взаимодействия для UCRatesView.xaml
    /// </summary>
    public partial class UCRatesView : UserControl, System.ComponentModel.INotifyPropertyChanged, Helpers.Interfaces.ILocalStorable
    {
        /// <summary>
        /// Name of the local storage area; the same storage instance is shared with GridController
        /// and written out by SaveStorage.
        /// </summary>
        private const string storageName = "RatesListView";

        /// <summary>
        /// Read once in the constructor, so every load, delete and usage check in this control
        /// works on the firm that was selected when the control was created.
        /// </summary>
        private readonly long currentFirmID;

        /// <summary>
        /// Created in the constructor from the storage factory; SaveStorage persists it.
        /// </summary>
        private readonly LocalStorage storage;

        /// <summary>
        /// Verctor of source items
        /// </summary>
        List<RatesViewModel> AllRates { get; set; } = new List<RatesViewModel>();

        /// <summary>
        /// View of records
        /// </summary>
        private ListCollectionView _records;

        /// <summary>
        /// Источник для колекции записей
        /// </summary>
        private IRateEngine rateEngine;

        /// <summary>
        /// Hooks the column filter and sort events, makes the control its own binding source and
        /// resolves the firm ID, storage, grid controller and rate engine; no data is loaded until
        /// UserControl_Loaded runs RefreshGrid.
        /// </summary>
        public UCRatesView()
        {
            InitializeComponent();
            // the column filters and sort buttons report through plain events, hooked here
            foreach (var filter in new[] { FilterCode, FilterName, FilterRateValue, FilterLetters })
                filter.OnFilterPropetyChanged += Filter_OnFilterPropetyChanged;
            foreach (var sort in new[] { SortCode, SortName, SortRateValue, SortLetter })
                sort.OnSortStateChanged += SortButton_OnSortStateChanged;
            // Bindings in the XAML, including Records and GridController, resolve against this
            // control.
            DataContext = this;
            // The selected firm is cast to ModelWithLong, so this throws if nothing is selected or
            // the selection is of another type.
            currentFirmID = ((ModelWithLong)MainHelper.Instance.MainWindowViewModel.FirmSelect.SelectedFirm).ID;
            storage = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage(storageName);
            // Must follow the storage assignment, because the controller is built with that
            // storage.
            GridController = new GridController<Rate>(GridID.RatesView, storage);
            rateEngine = ServiceLocator.Get<IRateEngine>();
        }

        /// <summary>
        /// Save storage for user control
        /// </summary>
        public void SaveStorage()
        {
            this.storage.Save();
        }

        #region Properties

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reloads every rate of the firm, replacing both AllRates and the view, then rebuilds the
        /// four column filter lists from the fresh data.
        /// </summary>
        private void RefreshGrid()
        {
            var rates = rateEngine.GetAllRates(currentFirmID, false);
            List<RatesViewModel> list = new List<RatesViewModel>();

            foreach (var record in rates)
            {
                // Each rate is wrapped in a view model that carries the grid's selection state.
                list.Add(new RatesViewModel() { RateObj = record });
            }

            // Subscribing here means any selection change updates the bulk-action panel.
            list.ForEach(rate => rate.IsSelectedChanged += Rate_IsSelectedChanged);
            AllRates = list;
            Records = new ListCollectionView(list);
            // The select-all box is shown only when at least one rate is not a system rate, since
            // only those can be bulk-selected.
            SelectAllChecker.Visibility = AllRates.Any(r => r.IsNotSystemRate) ? Visibility.Visible : Visibility.Collapsed;
            // Runs after Records is set, because LoadFilter reads its values from the view's
            // source list.
            LoadFilter();
        }

        /// <summary>
        /// The argument is ignored; the state is recomputed from the list behind the current view,
        /// so rates hidden by a column filter do not count.
        /// </summary>
        private void Rate_IsSelectedChanged(bool obj)
        {
            if ((Records.SourceCollection as List<RatesViewModel>).Any(g => g.IsSelected))
            {
                SelectedFunctionBorder.Visibility = Visibility.Visible;
            }
            else
            {
                // When nothing is selected the panel is hidden and the select-all box is cleared
                // to match.
                SelectedFunctionBorder.Visibility = Visibility.Collapsed;
                SelectAllChecker.IsChecked = false;
            }
        }

        /// <summary>
        /// Builds one option list per column: an active "all" entry first, then each distinct value
        /// in the order it first appears in the loaded rates.
        /// </summary>
        private void LoadFilter()
        {
            var allRates = Records.SourceCollection as List<RatesViewModel>;
            List<FilterBox.FilterBoxItem> filtersForCode = new List<FilterBox.FilterBoxItem>() { new FilterBox.FilterBoxItem() { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBox.FilterBoxItem> filtersForNames = new List<FilterBox.FilterBoxItem>() { new FilterBox.FilterBoxItem() { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBox.FilterBoxItem> filtersForRatesValues = new List<FilterBox.FilterBoxItem>() { new FilterBox.FilterBoxItem() { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };
            List<FilterBox.FilterBoxItem> filtersForLetters = new List<FilterBox.FilterBoxItem>() { new FilterBox.FilterBoxItem() { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true } };

            // Duplicates are skipped by comparing display names, so five rates sharing one letter
            // produce a single letter option.
            foreach (var rateModel in allRates)
            {
                var rate = rateModel.RateObj;
                // View models without a rate add no options.
                if (rate != null)
                {
                    if (!filtersForCode.Any(p => p.DisplayName == rate.Code))
                    {
                        filtersForCode.Add(new FilterBox.FilterBoxItem() { DisplayName = rate.Code.ToString() });
                    }

                    if (!filtersForNames.Any(p => p.DisplayName == rate.TypeName))
                    {
                        filtersForNames.Add(new FilterBox.FilterBoxItem() { DisplayName = rate.TypeName });
                    }

                    if (!filtersForRatesValues.Any(p => p.DisplayName == rate.AmountText))
                    {
                        filtersForRatesValues.Add(new FilterBox.FilterBoxItem() { DisplayName = rate.AmountText });
                    }

                    if (!filtersForLetters.Any(p => p.DisplayName == rate.Letter))
                    {
                        filtersForLetters.Add(new FilterBox.FilterBoxItem() { DisplayName = rate.Letter });
                    }
                }
            }

            // Assigning the lists replaces whatever options and choices each filter box held
            // before.
            FilterCode.FilterSource = filtersForCode;
            FilterName.FilterSource = filtersForNames;
            FilterRateValue.FilterSource = filtersForRatesValues;
            FilterLetters.FilterSource = filtersForLetters;
        }

        /// <summary>
        /// Applies the text search box as the view's filter predicate; it works on _records, so it
        /// has to be reapplied whenever Records is replaced.
        /// </summary>
        private void UpdateFilter()
        {
            // The search text is lowered once; type name and letter are lowered per record, so
            // those matches ignore case.
            var _filterString = textFiler.Text.ToLower();
            // Before the first load there is no view to filter.
            if (_records == null)
            {
                return;
            }

            _records.Filter = new Predicate<object>(e =>
            {
                var record = ((RatesViewModel)e).RateObj;
                // An empty search shows every row, including rows without a rate.
                if (string.IsNullOrEmpty(_filterString))
                {
                    return true;
                }

                if (record == null)
                {
                    return false;
                }

                // An exact match on the code shows the row.
                if (record.Code != null && _filterString.Equals(record.Code))
                {
                    return true;
                }

                // Otherwise a substring of the type name, of the amount's default string form, or
                // of the code is enough; the code is matched without lowering it. For example, a
                // search of "20" shows amounts 20 and 120.
                if (record.TypeName.ToLower().Contains(_filterString) || record.Amount.ToString().Contains(_filterString) || (record.Code != null && record.Code.Contains(_filterString)))
                {
                    return true;
                }

                // Finally the letter is checked, also as a lowered substring.
                if (record.Letter.ToLower().Contains(_filterString))
                {
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// ListView source
        /// </summary>
        public ListCollectionView Records
        {
            get
            {
                return _records;
            }

            set
            {
                // Raising the change is what makes the bound grid pick up each new view instance.
                _records = value;
                this.OnPropertyChanged("Records");
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the given property if anything is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Events
        /// <summary>
        /// The search is reapplied on every key release in the search box.
        /// </summary>
        private void Filter_KeyUP(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdateFilter();
        }

        #endregion
        #region GridController
        /// <summary>
        /// Контроллер для тригера вьювера грида. <para/>
        /// Созжает обьекты для выбора иных колонок
        /// </summary>
        public GridController<Rate> GridController { get; }
        #endregion

        #region Actions
        /// <summary>
        /// Opens the new-rate dialog and reloads the grid only when the dialog returns true.
        /// </summary>
        private void btnNewRate_Click(object sender, RoutedEventArgs e)
        {
            //Создание нового обьекта
            EditRateViewModel dialog = new EditRateViewModel(ViewMode.New);
            bool? dialogResult = ServiceLocator.Get<IWindowDialogService>().ShowDialog(dialog);
            if (dialogResult.Value)
            {
                RefreshGrid();
            }
        }

        /// <summary>
        /// Filters in four steps, Code, then Name, then value, then Letter, each narrowing the
        /// previous step's list. A step whose "all" option is active passes its input through;
        /// otherwise it appends the rates matching each active option in option order.
        /// </summary>
        private void Filter_OnFilterPropetyChanged(object arg1, List<string> arg2)
        {
            // The first step starts from AllRates, so earlier column filtering and sorting is
            // discarded.
            var stepFilterList1 = new List<RatesViewModel>();
            // First() throws if the list has no "all" option; LoadFilter always adds one.
            if (FilterCode.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                stepFilterList1.AddRange(AllRates);
            }
            else
            {
                // With codes A and B chosen, the list holds all A rates followed by all B rates.
                // Options hold distinct names, so no rate is added twice.
                FilterCode.FilterSource.Where(x => x.Activate).ToList().ForEach(x => stepFilterList1.AddRange(AllRates.Where(g => g.RateObj.Code.ToString() == x.DisplayName)));//source -> allRates
            }

            var stepFilterList2 = new List<RatesViewModel>();
            if (FilterName.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                stepFilterList2.AddRange(stepFilterList1);
            }
            else
            {
                FilterName.FilterSource.Where(x => x.Activate).ToList().ForEach(x => stepFilterList2.AddRange(stepFilterList1.Where(g => g.RateObj.TypeName == x.DisplayName)));
            }

            var stepFilterList3 = new List<RatesViewModel>();
            if (FilterRateValue.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                stepFilterList3.AddRange(stepFilterList2);
            }
            else
            {
                FilterRateValue.FilterSource.Where(x => x.Activate).ToList().ForEach(x => stepFilterList3.AddRange(stepFilterList2.Where(g => g.RateObj.AmountText == x.DisplayName)));
            }

            var stepFilterList4 = new List<RatesViewModel>();
            if (FilterLetters.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                stepFilterList4.AddRange(stepFilterList3);
            }
            else
            {
                FilterLetters.FilterSource.Where(x => x.Activate).ToList().ForEach(x => stepFilterList4.AddRange(stepFilterList3.Where(g => g.RateObj.Letter == x.DisplayName)));
            }

            // The narrowed list becomes a new view, which drops any sort order the previous view
            // had.
            Records = new System.Windows.Data.ListCollectionView(stepFilterList4);
            // The new view has no predicate yet, so the text search is reapplied.
            UpdateFilter();
        }

        /// <summary>
        /// Sorts the rows currently behind the view by the column of the pressed button, then
        /// resets the other buttons so one column shows a sort at a time.
        /// </summary>
        private void SortButton_OnSortStateChanged(SortButton.SortOption obj)
        {
            var currentRecords = Records.SourceCollection as List<RatesViewModel>;

            // Ordering by ID first gives the unsorted state a fixed order, and because OrderBy is
            // stable, rows with equal keys stay in ID order.
            currentRecords = currentRecords.OrderBy(g => g.RateObj.ID).ToList();
            // The button's Name picks the column; an unmatched name leaves the ID order.
            switch (obj.Name)
            {
                case "SortCode":
                    if (obj.SortState == SortButton.SortState.WithoutSort)
                    {
                        break;
                    }

                    currentRecords = (obj.SortState == SortButton.SortState.Ascending)
                                         ? currentRecords.OrderBy(g => g.RateObj.Code).ToList() : currentRecords.OrderByDescending(g => g.RateObj.Code).ToList();
                    break;
                case "SortName":
                    {
                        if (obj.SortState == SortButton.SortState.WithoutSort)
                        {
                            break;
                        }

                        currentRecords = (obj.SortState == SortButton.SortState.Ascending)
                                                     ? currentRecords.OrderBy(g => g.RateObj.TypeName).ToList() : currentRecords.OrderByDescending(g => g.RateObj.TypeName).ToList();
                        break;
                    }

                case "SortRateValue":
                    {
                        if (obj.SortState == SortButton.SortState.WithoutSort)
                        {
                            break;
                        }

                        currentRecords = (obj.SortState == SortButton.SortState.Ascending)
                                                     ? currentRecords.OrderBy(g => g.RateObj.Amount).ToList() : currentRecords.OrderByDescending(g => g.RateObj.Amount).ToList();
                        break;
                    }

                case "SortLetter":
                    if (obj.SortState == SortButton.SortState.WithoutSort)
                    {
                        break;
                    }

                    currentRecords = (obj.SortState == SortButton.SortState.Ascending)
                                         ? currentRecords.OrderBy(g => g.RateObj.Letter).ToList() : currentRecords.OrderByDescending(g => g.RateObj.Letter).ToList();
                    break;
            }

            // sortButtons is filled in UserControl_Loaded.
            foreach (SortButton button in sortButtons)
            {
                if (button.Name != obj.Name)
                {
                    button.SetDefaultState();
                }
            }

            // The sorted list becomes a new view, and the text search is reapplied to it.
            Records = new System.Windows.Data.ListCollectionView(currentRecords);
            UpdateFilter();
        }

        /// <summary>
        /// Marks every non-system rate in the current list as selected; system rates never change,
        /// and rows hidden by column filters are not touched.
        /// </summary>
        private void SelectAllChecker_Unchecked(object sender, RoutedEventArgs e)
        {
            var itemsSource = Records.SourceCollection as List<RatesViewModel>;
            if (itemsSource != null)
            {
                var items = itemsSource.Where(rate => rate.IsNotSystemRate).ToList();
                items.ForEach(rate => rate.IsSelected = true);
            }

            // Refreshes the panel and select-all box from the new selection.
            Rate_IsSelectedChanged(true);
        }

        /// <summary>
        /// Loads the data once the control is in the visual tree, then records the four sort
        /// buttons the sort handler resets.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshGrid();

            sortButtons = new List<SortButton>()
                {
                    this.SortLetter,
                    this.SortCode,
                    this.SortName,
                    this.SortRateValue,
                };
        }

        /// <summary>
        /// Set in UserControl_Loaded; the sort handler walks it to reset every button but the
        /// pressed one.
        /// </summary>
        private List<SortButton> sortButtons;

        /// <summary>
        /// Puts each column filter back on its "all" option, then reapplies the text search to the
        /// current view.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            FilterCode.ResetByDefaultAllOption();
            FilterName.ResetByDefaultAllOption();
            FilterRateValue.ResetByDefaultAllOption();
            FilterLetters.ResetByDefaultAllOption();
            UpdateFilter();
        }
        #region WorkWithRecords
        /// <summary>
        /// The button's Tag holds the rate ID, boxed as a long.
        /// </summary>
        private void DeleteRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            var rateID = ((Button)sender).Tag;
            var msgResult = LANLARELMessageBox.ShowYesNo("Видалити ставку?", string.Empty, MessageBoxImage.Question);
            if (msgResult != MessageBoxResult.Yes)
            {
                return;
            }

            // Deletes or archives the rate, reloads, then updates the panel for the new list.
            DeleteRecordByID((long)rateID);
            RefreshGrid();
            Rate_IsSelectedChanged(true);
        }

        /// <summary>
        /// Удаление/обьявление устаревшей для ставок связанных с данной
        /// </summary>
        /// <param name="id">ИД ставки</param>
        private void UpdateGroupsRates(long id)
        {
            // Clears references to the given rate from the firm's goods groups and saves each
            // changed group.
            var engine = ServiceLocator.Get<IGoodsGroupEngine>();

            var allGroups = engine.GetRecords(currentFirmID);
            if (allGroups != null)
            {
                foreach (var group in allGroups)
                {
                    //Обнулить ид ставки в групах использующих данну ставку
                    if ((group.RateVATID == id) || (group.RateExciseID == id))
                    {
                        // Each changed group is saved back through the engine.
                        if (group.RateVATID == id)
                        {
                            group.RateVATID = null;
                        }
                        else
                        {
                            group.RateExciseID = null;
                        }

                        engine.UpdateRecord(group);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the ID is not in AllRates.
        /// </summary>
        private void DeleteRecordByID(long RateID)
        {
            RatesViewModel recordToDelete = AllRates.Where(r => r.RateObj.ID == RateID).FirstOrDefault();

            if (recordToDelete != null)
            {
                // A rate still used by goods is archived by stamping ArchiveDate with the current
                // time, so the goods keep their reference; an unused rate is removed.
                if (this.IsUsedRate(RateID))
                {
                    recordToDelete.RateObj.ArchiveDate = DateTime.Now;
                    rateEngine.UpdateRecord(recordToDelete.RateObj);
                }
                else
                {
                    rateEngine.DeleteRecord(recordToDelete.RateObj);
                }

                // Groups are cleared in both cases.
                UpdateGroupsRates(RateID);
            }
        }

        /// <summary>
        /// Finds the clicked row's rate by the ID in the button's Tag, searching only the list
        /// behind the current view.
        /// </summary>
        private void EditRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            object tagId = btn.Tag;

            RatesViewModel recToEdit = (Records.SourceCollection as List<RatesViewModel>).Where(r => r.RateObj.ID == (long)tagId).FirstOrDefault();

            EditRateViewModel dialog = new EditRateViewModel(recToEdit.RateObj, ViewMode.Edit);
            bool? dialogResult = ServiceLocator.Get<IWindowDialogService>().ShowDialog(dialog);
            if (dialogResult.Value)
            {
                RefreshGrid();
            }
        }

        /// <summary>
        /// Clears the selection of every non-system rate in the current list, then recomputes the
        /// panel.
        /// </summary>
        private void SetAllSelectedFalseBtn_Click(object sender, RoutedEventArgs e)
        {
            var itemsSource = Records.SourceCollection as List<RatesViewModel>;
            if (itemsSource != null)
            {
                var items = itemsSource.Where(rate => rate.IsNotSystemRate).ToList();
                items.ForEach(rate => rate.IsSelected = false);
            }

            this.Rate_IsSelectedChanged(false);
        }

        /// <summary>
        /// After confirmation, deletes each selected non-system rate in the current list one by
        /// one, each with the same archive-or-delete rule, then reloads.
        /// </summary>
        private void DeleteCheckRecordsBtn_Click(object sender, RoutedEventArgs e)
        {
            var msgResult = LANLARELMessageBox.ShowYesNo("Видалити обрані ставки?", string.Empty, MessageBoxImage.Question);
            if (msgResult != MessageBoxResult.Yes)
            {
                return;
            }

            // Only rows in the current view's list are considered, so selected rows hidden by a
            // column filter stay.
            var itemsSource = Records.SourceCollection as List<RatesViewModel>;
            foreach (var rate in itemsSource)
            {
                if (rate.IsSelected && rate.IsNotSystemRate)
                {
                    DeleteRecordByID(rate.RateObj.ID);
                }
            }

            RefreshGrid();
            Rate_IsSelectedChanged(true);
        }

        /// <summary>
        /// Opens the edit dialog for the grid's selected row on double-click; the dialog is built
        /// without an explicit view mode.
        /// </summary>
        private void DataGridRow_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var selectedRateViewModel = (RatesViewModel)RatesGrid.SelectedItem;
            var rate = selectedRateViewModel.RateObj;
            if (rate == null)
            {
                return;
            }

            EditRateViewModel editRateViewModel = new EditRateViewModel(rate);
            bool? dialogResult = ServiceLocator.Get<IWindowDialogService>().ShowDialog(editRateViewModel);
            if (dialogResult.Value)
            {
                RefreshGrid();
            }
        }

        /// <summary>
        /// True if any of the firm's goods lists a rate with this ID; stops at the first match.
        /// </summary>
        private bool IsUsedRate(long id)
        {
            var allGoods = ServiceLocator.Get<IGoodsEngine>().GetGoods(currentFirmID, false);
            foreach (var goods in allGoods)
            {
                var rates = goods.Rates;
                // A null Rates list makes the lifted comparison false, so goods without rates are
                // skipped.
                if (rates?.Count > default(int))
                {
                    if (rates.Any(r => r.ID == id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion
        #endregion
    }
}
