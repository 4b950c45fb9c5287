/*
 * Shows the goods list of the current register's firm in a grid and lets the user search,
 * column-filter, sort, select, add, edit, import, export and delete goods. Init, run when the grid
 * loads, resolves the engines and loads groups and goods. RefreshGrid then builds a view over
 * GoodsViewModel wrappers and refills the column filter options. Column filters and sort buttons
 * each replace Records with a new ListCollectionView, and UpdateFilter must then put the free-text
 * predicate back on it. Barcode scans arrive through a shared scanner manager: the control
 * subscribes to it in the constructor and must be disposed to unsubscribe.
 */
using VELVARIA.Core;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.Helpers.Interfaces;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VELVARIA.UC.GoodsControls
{
    /// <summary>
    /// Interaction logic for UCGoodsView.xaml
    /// </summary>
    public partial class UCGoodsView : UserControl, IMainWindowTitle, INotifyPropertyChanged, IDisposable, ILocalStorable
    {
        /// <summary>
        /// Title shown by the main window while this control is displayed.
        /// </summary>
        string IMainWindowTitle.WindowTitle => "Номенклатура";
        /// <summary>
        /// Registered with a null default, so OnFilterChangedCommand stays null unless a binding or
        /// caller sets it.
        /// </summary>
        public static readonly DependencyProperty OnFilterChangedCommandProperty =
            DependencyProperty.Register("OnFilterChangedCommand",
                                        typeof(ICommand),
                                        typeof(UCGoodsView),
                                        new PropertyMetadata(null));
        /// <summary>
        /// Local storage under the fixed name "GoodsListView", shared with GridController and
        /// written only when SaveStorage is called.
        /// </summary>
        private readonly LocalStorage storage;
        private const string storageName = "GoodsListView";

        private IGoodsGroupEngine goodsGroupEngine;
        private IGoodsEngine goodsEngine;
        private IRroEngine rroEngine;
        /// <summary>
        /// True when any register of the current firm runs in Pawnshop mode; Init sets it and
        /// passes it to the goods query in RefreshGrid.
        /// </summary>
        private bool IsPawnDefGoodsShow = false;
        /// <summary>
        /// The last list returned by the goods engine; the Enter-key search checks its barcodes
        /// before going to the database.
        /// </summary>
        private List<Goods> goodsDB;
        private List<GoodsGroup> goodsGroupDB;
        /// <summary>
        /// Group passed to the goods query and to the edit dialogs; RefreshGrid resets it to
        /// Guid.Empty on every reload.
        /// </summary>
        public Guid grpID = Guid.Empty;
        private List<SortButton> sortButtons;
        private string _filter = string.Empty;
        /// <summary>
        /// Free-text search bound to the view; the setter refilters only when more than one second
        /// has passed since dtFilterNoUpdate was stamped, for example by a scan at 10:00:00.4
        /// blocking refiltering until after 10:00:01.4.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set
            {
                _filter = value;

                if (dtFilterNoUpdate + TimeSpan.FromSeconds(1) < DateTime.Now)
                    UpdateFilter();

                OnPropertyChanged("Filter");
            }
        }

        //примусове оновлення, якщо відбувається оновлення були очищені фильтри і інші оновлення
        private DateTime dtFilterNoUpdate = DateTime.Now;
        /// <summary>
        /// Sentinel "all groups" entry with an empty ID. RefreshGroups puts it at the head of the
        /// group list, and InitSelectedGroup falls back to it.
        /// </summary>
        private readonly GoodsGroup allGrp = new()
        {
            ID = Guid.Empty,
            Name = "Всі",
        };
        private ListCollectionView _records;
        /// <summary>
        /// Each filter or sort replaces this view instead of changing it, and the setter raises
        /// PropertyChanged so the grid rebinds to the new instance.
        /// </summary>
        public ListCollectionView Records
        {
            get => _records;
            set
            {
                _records = value;
                OnPropertyChanged("Records");
            }
        }

        /// <summary>
        /// Фильтр по полю Артикул
        /// </summary>
        private List<string> vendorCodeFilter = new();
        /// <summary>
        /// Setter raises change notification for binding; the column filter logic in this control
        /// reads the FilterBox sources, not this list.
        /// </summary>
        public List<string> VendorCodeFilter
        {
            get => vendorCodeFilter;
            set
            {
                vendorCodeFilter = value;
                OnPropertyChanged("VendorCodeFilter");
            }
        }
        protected SearchableGoodsViewModel selectedGoodsUnit;
        public SearchableGoodsViewModel SelectedGoodsUnit
        {
            get { return selectedGoodsUnit; }
            set
            {
            }
        }

        /// <summary>
        /// Holds the layout state of the goods grid, keyed by GridID.GoodsMain and backed by the
        /// same storage as SaveStorage.
        /// </summary>
        public GridController<Goods> GridController { get; }

        public ICommand OnFilterChangedCommand
        {
            get => (ICommand)GetValue(OnFilterChangedCommandProperty);
            set => SetValue(OnFilterChangedCommandProperty, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every loaded row, unfiltered and in load order; the column filter cascade starts from it
        /// and ScrollToGoodid searches it.
        /// </summary>
        private List<GoodsViewModel> AllGoods = new List<GoodsViewModel>();
        Dictionary<long, Goods> dictItems = new Dictionary<long, Goods>();
        private List<string> items = new List<string>();

        /// <summary>
        /// Wires the XAML filter boxes and sort buttons to their handlers, binds the control to
        /// itself and creates the layout storage; no data is loaded until Init runs.
        /// </summary>
        public UCGoodsView()
        {
            InitializeComponent();
            // the column filters and sort buttons report through plain events, hooked here
            foreach (var filter in new[] { FilterVendorCode, FilterName, FilterPrice, FilterType, FilterUnitType, FilterUKTZEDDKPP, FilterRate, FilterRateAkciz, FilterGroups })
                filter.OnFilterPropetyChanged += Filter_OnFilterPropetyChanged;
            foreach (var sort in new[] { SortVendor, SortName, SortPrice, SortType, SortUnitName, SortUKTZEDDKPP, SortRateVAT, SortRateExcise, SortGroups })
                sort.OnSortStateChanged += SortButton_OnSortStateChanged;
            DataContext = this;
            // The scanner manager is reached only at run time, so the designer can build the
            // control without it.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed += BarcodeScanerEventArgs;
            }
            // ServiceLocator must already have an ILocalStorageFactory registered when the control
            // is constructed.
            storage = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage(storageName);
            GridController = new GridController<Goods>(GridID.GoodsMain, storage);
        }

        /// <summary>
        /// Диспоузим только в случае, если элемент пришел не из Дизайнера
        /// </summary>
        public void Dispose()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed -= BarcodeScanerEventArgs;
            }
        }

        /// <summary>
        /// Stamps dtFilterNoUpdate, so for the next second changes arriving through the Filter
        /// setter do not refilter the grid.
        /// </summary>
        private void BarcodeScanerEventArgs(object sender, BarcodeScanerEventArgs e)
        {
            dtFilterNoUpdate = DateTime.Now;
            // On a clear request the field is emptied directly rather than through Filter, and
            // focus goes back to the search box for the next scan.
            if (e.needClearField)
            {
                _filter = string.Empty;
                textFiler.Text = string.Empty;
                textFiler.Focus();
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Installs a predicate on the current view and does nothing when no view exists yet; it
        /// must be called again after every new Records view.
        /// </summary>
        private void UpdateFilter()
        {
            if (_filter == null)
                _filter = string.Empty;

            // The lowered search text is fixed when the predicate is built, while the empty check
            // and the exact barcode comparison read _filter each time the predicate runs.
            string _filterString = _filter.ToLower();

            if (_records == null)
                return;

            _records.Filter = e =>
            {
                // Rows are expected to be GoodsViewModel; a row without GoodsInfo is hidden unless
                // the search is empty.
                Goods goods = (e as GoodsViewModel).GoodsInfo;

                if (string.IsNullOrEmpty(_filter))
                    return true;

                if (goods == null)
                    return false;

                // An exact, case-sensitive barcode match is accepted first.
                if (goods.Barcode != null && _filter.Equals(goods.Barcode))
                {
                    return true;
                }

                // Otherwise a lowered substring match on the search name, search vendor code or
                // barcode keeps the row, for example "ab1" matches vendor code "XAB12".
                if (goods.NameToSearch.Contains(_filterString) ||
                    goods.VendorCodeToSearch.Contains(_filterString) ||
                    (goods.Barcode != null && goods.Barcode.ToLower().Contains(_filterString)))
                    return true;

                // A last chance on the raw vendor code, lowered here.
                if (goods.VendorCode.ToLower().Contains(_filterString))
                    return true;

                return false;
            };
        }

        //обновить грид по условиям
        private void RefreshGrid()
        {
            grpID = Guid.Empty;
            // Because grpID was just reset, the query always runs with Guid.Empty as the group.
            goodsDB = goodsEngine.GetGoodsForDisplay(VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId, LANLAREL.LANLARELApi.CurrentUserID, grpID, IsPawnDefGoodsShow);

            List<GoodsViewModel> goodsVm = new List<GoodsViewModel>();
            foreach (var goods in goodsDB)
            {
                GoodsViewModel goodsItem = new GoodsViewModel() { GoodsInfo = goods };
                // Each wrapper reports selection changes so the panel of actions for selected
                // goods can be shown or hidden.
                goodsItem.IsSelectedChanged += Goods_IsSelectedChanged;
                goodsVm.Add(goodsItem);
            }
            Records = new ListCollectionView(goodsVm);
            // AllGoods is replaced together with Records, so the column filter cascade and
            // ScrollToGoodid work on the freshly loaded rows.
            AllGoods = goodsVm;
            UpdateFilter();
            LoadFilters();
            Goods_IsSelectedChanged(false);
        }

        /// <summary>
        /// Builds the option list of each of the nine column filter boxes from the rows now in
        /// Records; each list starts with an active "Всі" option that Filter_OnFilterPropetyChanged
        /// relies on.
        /// </summary>
        private void LoadFilters()
        {
            // Returns early when the view's source is not a List<GoodsViewModel>, which leaves the
            // filter boxes as they were.
            var GoodsList = Records.SourceCollection as List<GoodsViewModel>;
            if (GoodsList == null)
            {
                return;
            }
            var ln = GoodsList.Count;

            // HashSet is used, so collapsing repeated values rests on how FilterBoxItem defines
            // equality.
            var tmpVendorCodesFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpNameFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpPriceFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpTypeFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpCodeFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpRateFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpRateAkcizFilterList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpGroupList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            var tmpUnitNameList = new HashSet<FilterBox.FilterBoxItem>
            {
                new FilterBox.FilterBoxItem { DisplayName = "Всі", AllItemsFilterOption = true, Activate = true, },
            };
            string tmpAccesorString = string.Empty;
            // The loop runs as a delegate so that large lists can be run under a wait box.
            Action do_actions = () =>
            {
                foreach (var KV in GoodsList)
                {
                    var goods = KV.GoodsInfo;
                    if (goods != null)
                    {
                        tmpVendorCodesFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = goods.VendorCode, });
                        tmpGroupList.Add(new FilterBox.FilterBoxItem { DisplayName = goods.GroupName, });
                        // The unit name is read with a null check, so a good without unit info
                        // adds an option whose name is null.
                        tmpUnitNameList.Add(new FilterBox.FilterBoxItem { DisplayName = goods.UnitInfo?.ShortName, });
                        tmpTypeFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = goods.DisplayType, });
                        tmpNameFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = goods.Name, });

                        // UKTZED codes and DKPP numbers share one filter box; blank values add no
                        // option.
                        tmpAccesorString = goods.UKTZED?.Code;
                        if (!string.IsNullOrWhiteSpace(tmpAccesorString))
                            tmpCodeFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = tmpAccesorString });
                        tmpAccesorString = goods.DKPPInfo?.Num;
                        if (!string.IsNullOrWhiteSpace(tmpAccesorString))
                            tmpCodeFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = tmpAccesorString });

                        // Prices use the same "#0.00" format as the price filter comparison, for
                        // example 12.5 becomes "12.50"; a missing price formats as an empty string
                        // and still adds an option.
                        var sum = $"{goods.DisplayPrice?.Sum:#0.00}";
                        tmpPriceFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = sum });

                        var rateVAT = goods.RateVATAmountText.ToString();
                        if (!string.IsNullOrWhiteSpace(rateVAT))
                            tmpRateFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = rateVAT });
                        var RateAkciz = goods.RateExciseAmountText.ToString();
                        if (!string.IsNullOrWhiteSpace(RateAkciz))
                            tmpRateAkcizFilterList.Add(new FilterBox.FilterBoxItem { DisplayName = RateAkciz });
                    }
                }
            };
            // Above 5000 rows the collection runs through the wait box; smaller lists run inline.
            if (ln > 5000)
            {
                MainData.RunActionWithWaitBox(do_actions, "Зачекайте, будь ласка...");
            }
            else
            {
                do_actions.Invoke();
            }

            // The filter boxes are assigned only after collection has finished, whichever path ran
            // it.
            FilterRateAkciz.FilterSource = tmpRateAkcizFilterList;
            FilterRate.FilterSource = tmpRateFilterList;
            FilterUKTZEDDKPP.FilterSource = tmpCodeFilterList;
            FilterType.FilterSource = tmpTypeFilterList;
            FilterPrice.FilterSource = tmpPriceFilterList;
            FilterName.FilterSource = tmpNameFilterList;
            FilterVendorCode.FilterSource = tmpVendorCodesFilterList;
            FilterGroups.FilterSource = tmpGroupList;
            FilterUnitType.FilterSource = tmpUnitNameList;
        }

        /// <summary>
        /// Shows SelectedFunctionBorder when at least one row in the current source is selected and
        /// collapses it otherwise; Records must already be set.
        /// </summary>
        private void Goods_IsSelectedChanged(bool selected)
        {
            var list = Records.SourceCollection as List<GoodsViewModel>;
            if (list.Any(g => g.IsSelected))
            {
                SelectedFunctionBorder.Visibility = Visibility.Visible;
            }
            else
            {
                SelectedFunctionBorder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolves the engines, works out the pawnshop flag, loads groups and goods, and records
        /// the sort buttons used to reset the others after a sort. Import and export call it again
        /// to reload everything.
        /// </summary>
        public void Init()
        {
            goodsGroupEngine = ServiceLocator.Get<IGoodsGroupEngine>();
            goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            rroEngine = ServiceLocator.Get<IRroEngine>();
            // Only the existence of a Pawnshop-mode register among the firm's registers matters,
            // not how many there are.
            IsPawnDefGoodsShow = rroEngine.GetRroByFirm(VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId).Where(x => x.Mode == CashRegisterModeType.Pawnshop).FirstOrDefault() != null;
            RefreshGroups(InitSelectedGroup());
            RefreshGrid();

            sortButtons = new List<SortButton>() { SortVendor, SortName, SortPrice, SortRateExcise, SortRateVAT, SortType, SortUKTZEDDKPP, SortGroups, SortUnitName };
        }

        /// <summary>
        /// Reloads the firm's groups and puts the "all" sentinel first.
        /// </summary>
        private void RefreshGroups(GoodsGroup selectedGroup)
        {
            goodsGroupDB = goodsGroupEngine.GetRecords(VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId);
            goodsGroupDB.Insert(0, allGrp);
        }
        /// <summary>
        /// Takes the group saved under "grpGoodsViewID" for the logged-in register's fiscal number
        /// (0 when there is none). A stored value that is not a GUID makes Guid.Parse throw, and an
        /// unknown ID falls back to the "all" group.
        /// </summary>
        private GoodsGroup InitSelectedGroup()
        {
            var param = MainData.LoginData?.RRO?.NumFiscal;
            if (MainData.GetCrtParam(param ?? 0, "grpGoodsViewID", out string grpName))
            {
                var grp = goodsGroupEngine.GetRecord(Guid.Parse(grpName));
                if (grp != null)
                {
                    return grp;
                }
            }

            return allGrp;
        }

        //Load
        private void goodsMainGrid_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }

        /// <summary>
        /// При нажатии кнопки искать не смогли найти товар с таким названием\артиклем\штрихкодом
        /// </summary>
        private void ConfirmSelectedSearchGoodsComboBoxIfNotFind()
        {
            var strFnd = textFiler.Text.Trim();
            // Empty or whitespace input only reapplies the current predicate.
            if (string.IsNullOrWhiteSpace(strFnd))
            {
                UpdateFilter();
                return;
            }
            // Set through the field, bypassing the Filter setter and its one-second check.
            _filter = strFnd;
            // The trimmed text is compared as a substring of the lowered barcodes; if any loaded
            // good matches, the text predicate shows the result.
            var goodlst = goodsDB.Where(i => i.Barcode != null && i.Barcode.ToLower().Contains(strFnd)).ToList();
            if (goodlst != null && goodlst.Count > 0)
            {
                UpdateFilter();
                return;
            }

            //пробуем искать по тому что ввели (штрихкод) в базе
            if (strFnd.Length > 0 && MainData.BarcodeScanerManager.IsBarkodeInput)//сканировали
            {
                var goodsItem = goodsEngine.GetGoodsByBarcode(strFnd, VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId);
                if (goodsItem != null)
                {
                    // A good found in the database is scrolled to only when its group exists;
                    // otherwise the code falls through to the offer to create a new good.
                    if (goodsItem.GoodsGroupID != null && goodsItem.GoodsGroupID != Guid.Empty)
                    {
                        var grp = goodsGroupEngine.GetRecord(goodsItem.GoodsGroupID);
                        if (grp != null)
                        {
                            RefreshGrid();
                            ScrollToGoodid(goodsItem.ID);
                            return;
                        }
                    }
                }
                if (LANLARELMessageBox.ShowYesNo($"Товар відсутній у базі. Створити новий товар?") == MessageBoxResult.Yes)
                {
                    // The new-goods dialog is opened with the scanned text and the current group;
                    // afterwards the grid is reloaded and the search box cleared, whatever the
                    // dialog returned.
                    var vmAdd = new EditGoodsViewModel(Guid.Empty, strFnd, grpID);
                    var ioc = ServiceLocator.Get<IWindowDialogService>();
                    ioc.ShowDialog("Новий товар/послуга", vmAdd);
                    RefreshGrid();
                    textFiler.Text = string.Empty;
                    GoodsGrid.Focus();
                }
            }
        }

        /// <summary>
        /// Selects, scrolls to and focuses the given row, but only when the grid already has a
        /// selection; with nothing selected it does nothing.
        /// </summary>
        private void UpdateGoodsGrid(object currentSelectedItem)
        {
            if (GoodsGrid?.SelectedItem != null)
            {
                GoodsGrid.SelectedItem = currentSelectedItem;
                GoodsGrid.ScrollIntoView(GoodsGrid.SelectedItem);
                GoodsGrid.SelectedItem = currentSelectedItem;
                GoodsGrid.Focus();
            }
        }

        #region Команды для кнопок

        //Импорт товаров
        private void BtImport_Click(object sender, RoutedEventArgs e)
        {
            var vmdSet = new ImportGoodsViewModel();
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            ioc.ShowDialog("", vmdSet);
            Init();
        }


        public bool IsBtnEditGoodsEnabled => true;
        /// <summary>
        /// Добавление товара
        /// </summary>
        private void BtnAddGoods_Click(object sender, RoutedEventArgs e)
        {
            var vmdAdd = new EditGoodsViewModel(Guid.Empty, grpID);
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            var result = ioc.ShowDialog("", vmdAdd);
            if (result ?? false)
            {
                RefreshGrid();
                ScrollToGoodid(vmdAdd.GoodsID);
            }
        }

        /// <summary>
        /// Stops at the first row whose good has the given ID; an ID not in AllGoods leaves the
        /// grid unchanged.
        /// </summary>
        private void ScrollToGoodid(Guid id)
        {
            // Searches the grid's rows (GoodsViewModel) by the good's ID.
            foreach(var good in AllGoods)
            {
                if (good.GoodsInfo.ID == id)
                {//ищем выделяем и просматриваем
                    UpdateGoodsGrid(good);
                    break;
                }
            }
        }

        /// <summary>
        /// Просмотр товара
        /// </summary>
        private void BtnViewGoods_Click(object sender, RoutedEventArgs e)
        {
            var gds = GoodsGrid.SelectedItem;
            Guid goodsId = Guid.Empty;
            if(gds != null)
            {
                goodsId= (gds as GoodsViewModel).GoodsInfo.ID;
            }

            var vmdAdd = new EditGoodsViewModel(goodsId, grpID)
            {
                ViewOnly = true
            };
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            var result = ioc.ShowDialog("", vmdAdd);
        }

        //Редактирование товара при двойном клике по нему мышью
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var gds = (GoodsGrid.SelectedItem as GoodsViewModel).GoodsInfo;
            Guid goodsId = Guid.Empty;
            if(gds != null)
            {
                goodsId= (gds as Goods).ID;
            }
            var vmdAdd = new EditGoodsViewModel(goodsId, grpID);
            vmdAdd.ViewOnly = true;

            var ioc = ServiceLocator.Get<IWindowDialogService>();
            var result = ioc.ShowDialog("", vmdAdd);
            if ((result == true) || (vmdAdd.isSavedData))
            {
                RefreshGrid();
                ScrollToGoodid(goodsId);
            }
        }

        //При нажатии Enter - обновим фильтр
        private void Filter_KeyUP(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ConfirmSelectedSearchGoodsComboBoxIfNotFind();
            }
        }
        
        //Выборочное удаление товаров
        private void DeleteRecord_Click(object sender, RoutedEventArgs e)
        {
            string tmp = "";
            if (LANLARELMessageBox.ShowYesNo("Видалити обрані товари?", tmp, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var lstGds = Records.SourceCollection as List<GoodsViewModel>;
            if (lstGds is null)
                return;
            var obj = ServiceLocator.Get<ITableMarksEngine>();
            var goodsEnge = ServiceLocator.Get<IGoodsEngine>();
            var lstMarks = new List<TableMarks>();
            // This query is lazy, so it is evaluated again at the count check and inside the
            // action, reading the selection as it is at that moment.
            var selLstGoods = lstGds.Where(x => x.IsSelected);
            Action do_actions = () =>
            {
                //Очистим таблицу маркера
                obj.DeleteTableMarksByTable(Tables.Goods);
                foreach (var sgentity in selLstGoods)
                {
                    var gdsInf = sgentity.GoodsInfo;
                    //Отметим в маркере товары, которые необходимо удалить из базы
                    lstMarks.Add(new TableMarks()
                    {
                        TableID = Tables.Goods,
                        ID_Guid = gdsInf.ID
                    });

                    // Удаляем удаленные записи из Records
                    _records.Remove(gdsInf);
                }

                //Загрузим массив отмеченных записей
                if (lstMarks.Count > 0)
                {
                    obj.InsertAllRecords(lstMarks);
                }

                //Удалим из базы, те, что отмечены маркером (на удаление)
                goodsEnge.DeleteMarkedRecords();

                //Очистим таблицу маркера
                obj.DeleteTableMarksByTable(Tables.Goods);
            };

            // As in LoadFilters, more than 5000 rows run under a wait box and fewer run inline.
            if (selLstGoods.Count() > 5000)
            {
                MainData.RunActionWithWaitBox(do_actions, "Зачекайте, будь ласка...");
            }
            else
            {
                do_actions.Invoke();
            }

            //обновить грид по условиям
            RefreshGrid();

        }

        /// <summary>
        /// Persists the grid layout data kept in storage; the owner decides when to call it.
        /// </summary>
        public void SaveStorage()
        {
            storage.Save();
        }

        /// <summary>
        /// Exports the rows of the current source, so column filters and sorting carry over but the
        /// text predicate, which acts only on the view, does not; Init then reloads everything and
        /// resets the column filters.
        /// </summary>
        private void BtExport_Click(object sender, RoutedEventArgs e)
        {
            var lstGoodsVM = Records.SourceCollection as List<GoodsViewModel>;
            List<Goods> FilteredGoods = new List<Goods>();
            lstGoodsVM.ForEach(gv => FilteredGoods.Add(gv.GoodsInfo));
            var vmd = new ExportGoodsViewModel(FilteredGoods);
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            ioc.ShowDialog("", vmd);
            Init();
        }

        /// <summary>
        /// Opens the new-group dialog; the group list in memory is not reloaded afterwards.
        /// </summary>
        private void BtnNewGroup_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = new EditGroupViewModel();
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            var result = ioc.ShowDialog(viewModel);
        }

        #endregion

        /// <summary>
        /// Сбор отфильтрованых записей для грида события - OnFilterProperty
        /// </summary>
        private void Filter_OnFilterPropetyChanged(object sender, List<string> obj)
        {
            //Для локальности вычисления фильтра производим несколько выборок в один уровень опускаясь вниз
            var filterCode = new List<GoodsViewModel>();
            // Starting from AllGoods means an earlier sort is not carried over.
            if (FilterVendorCode.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterCode.AddRange(AllGoods);
            }
            else
            {
                // Rows are appended option by option, so the result follows option order; with "B"
                // then "A" active, rows with vendor code B come before A.
                FilterVendorCode.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterCode.AddRange(AllGoods.Where(g => g.GoodsInfo.VendorCode == x.DisplayName)));
            }

            //Дальше не забываем, что работаем с локальным списком отфильтрованным по коду
            var filterName = new List<GoodsViewModel>();
            if (FilterName.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterName.AddRange(filterCode);
            }
            else
            {
                FilterName.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterName.AddRange(filterCode.Where(g => g.GoodsInfo.Name == x.DisplayName)));
            }

            var filterPrice = new List<GoodsViewModel>();
            if (FilterPrice.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterPrice.AddRange(filterName);
            }
            else
            {
                // Prices are formatted with the same "#0.00" pattern that LoadFilters used to
                // build the option names, so string equality matches them.
                FilterPrice.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterPrice.AddRange(filterName.Where(g => string.Format("{0:#0.00}", g.GoodsInfo.DisplayPrice?.Sum) == x.DisplayName)));
            }

            //Вид
            var filterType = new List<GoodsViewModel>();
            if (FilterType.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterType.AddRange(filterPrice);
            }
            else
            {
                FilterType.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterType.AddRange(filterPrice.Where(g => g.GoodsInfo.DisplayType == x.DisplayName)));
            }

            //Код УКТ ЗЕД/ДК ППП
            var filterCodeUktDkk = new List<GoodsViewModel>();
            if (FilterUKTZEDDKPP.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterCodeUktDkk.AddRange(filterType);
            }
            else
            {
                // A row is kept when either its UKTZED code or its DKPP number equals an active
                // option, because both kinds share this filter box.
                FilterUKTZEDDKPP.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterCodeUktDkk.AddRange(filterType.Where(g => (g.GoodsInfo.UKTZED != null && g.GoodsInfo.UKTZED.Code == x.DisplayName) || (g.GoodsInfo.DKPPInfo != null && g.GoodsInfo.DKPPInfo.Num == x.DisplayName))));
            }

            //Ставка ПДВ
            var filterRateValue = new List<GoodsViewModel>();
            if (FilterRate.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterRateValue.AddRange(filterCodeUktDkk);
            }
            else
            {
                FilterRate.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterRateValue.AddRange(filterCodeUktDkk.Where(g => g.GoodsInfo.RateVATAmountText.ToString() == x.DisplayName)));
            }

            //Ставка Акцизного Податка
            var filterRateAkcizValue = new List<GoodsViewModel>();
            if (FilterRateAkciz.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterRateAkcizValue.AddRange(filterRateValue);
            }
            else
            {
                FilterRateAkciz.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterRateAkcizValue.AddRange(filterRateValue.Where(g => g.GoodsInfo.RateExciseAmountText.ToString() == x.DisplayName)));
            }

            //Группа товаров
            var filterGroup = new List<GoodsViewModel>();
            if (FilterGroups.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterGroup.AddRange(filterRateAkcizValue);
            }
            else
            {
                FilterGroups.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterGroup.AddRange(filterRateAkcizValue.Where(g => g.GoodsInfo.GroupName == x.DisplayName)));
            }

            //Единицы измерени 
            var filterUnitType = new List<GoodsViewModel>();
            if (FilterUnitType.FilterSource.Where(f => f.AllItemsFilterOption).First().Activate)
            {
                filterUnitType.AddRange(filterGroup);
            }
            else
            {
                FilterUnitType.FilterSource.Where(x => x.Activate).ToList().ForEach(x => filterUnitType.AddRange(filterGroup.Where(g => g.GoodsInfo.UnitInfo.ShortName == x.DisplayName)));
            }

            // The narrowed list becomes the source of a new view, and sorting and bulk selection
            // then work on it.
            Records = new ListCollectionView(filterUnitType);
            //Не забываем перефильтровать грид иначе запросто можем потерять фильтер по тексту
            UpdateFilter();
        }


        

        /// <summary>
        /// Sets IsSelected on every row of the current source, hidden or not, to the checkbox's
        /// state.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var isSelectedAll = (sender as CheckBox).IsChecked;
            var lstGoodsVM = Records.SourceCollection as List<GoodsViewModel>;
            lstGoodsVM?.ForEach(g => g.IsSelected = isSelectedAll.Value);
        }

        /// <summary>
        /// When the select-all box is checked it is only unchecked here; otherwise each row in the
        /// current source is deselected directly.
        /// </summary>
        private void SetAllSelectedFalseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SelectAllChecker.IsChecked.Value)
            {
                SelectAllChecker.IsChecked = false;
            }
            else
            {
                var lstGoodsVM = Records.SourceCollection as List<GoodsViewModel>;
                lstGoodsVM?.ForEach(g => g.IsSelected = false);
            }
        }

        /// <summary>
        /// Returns each filter box to its "all" option. This method itself only reapplies the text
        /// predicate and does not rebuild Records.
        /// </summary>
        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            FilterRateAkciz.ResetByDefaultAllOption();
            FilterVendorCode.ResetByDefaultAllOption();
            FilterName.ResetByDefaultAllOption();
            FilterRate.ResetByDefaultAllOption();
            FilterPrice.ResetByDefaultAllOption();
            FilterType.ResetByDefaultAllOption();
            FilterUKTZEDDKPP.ResetByDefaultAllOption();
            FilterGroups.ResetByDefaultAllOption();
            FilterUnitType.ResetByDefaultAllOption();
            UpdateFilter();
        }




        /// <summary>
        /// Reorders the rows of the current source, so column filters are kept. Sorting by vendor
        /// code first and then by the chosen column with stable LINQ ordering keeps vendor-code
        /// order among ties, for example two goods priced 5.00 stay in vendor-code order.
        /// </summary>
        private void SortButton_OnSortStateChanged(SortButton.SortOption sortOpt)
        {
            var goodsVmList = Records.SourceCollection as List<GoodsViewModel>;
            // This base order is also the result when the chosen button is in WithoutSort state or
            // its name is not listed below.
            goodsVmList = goodsVmList.OrderBy(g => g.GoodsInfo.VendorCode).ToList();
            switch (sortOpt.Name)
            {
                case "SortVendor":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.VendorCode).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.VendorCode).ToList();
                    }

                    break;
                case "SortName":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.Name).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.Name).ToList();
                    }

                    break;
                case "SortPrice":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        // Prices are nullable, and LINQ orders null before any value, so goods
                        // without a price come first when ascending.
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.DisplayPrice?.Sum).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.DisplayPrice?.Sum).ToList();
                    }

                    break;
                case "SortType":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.DisplayType).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.DisplayType).ToList();
                    }

                    break;
                case "SortUKTZEDDKPP":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.UKTZED_DKPPCode).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.UKTZED_DKPPCode).ToList();
                    }

                    break;
                case "SortRateVAT":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.RateVATAmount).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.RateVATAmount).ToList();
                    }

                    break;
                case "SortRateExcise":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.RateExciseAmount).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.RateExciseAmount).ToList();
                    }

                    break;
                case "SortGroups":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.GroupName).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.GroupName).ToList();
                    }
                    break;
                case "SortUnitName":
                    if (sortOpt.SortState != SortButton.SortState.WithoutSort)
                    {
                        goodsVmList = sortOpt.SortState == SortButton.SortState.Ascending
                            ? goodsVmList.OrderBy(g => g.GoodsInfo.UnitInfo.ShortName).ToList()
                            : goodsVmList.OrderByDescending(g => g.GoodsInfo.UnitInfo.ShortName).ToList();
                    }
                    break;
            }

            // Only one column sorts at a time: every other button returns to its default state.
            foreach (var butt in sortButtons)
            {
                if (butt.Name != sortOpt.Name)
                {
                    butt.SetDefaultState();
                }
            }
            // The new view has no text filter yet, so UpdateFilter sets it again.
            Records = new ListCollectionView(goodsVmList);
            UpdateFilter();
        }

        /// <summary>
        /// Opens the selected good for editing, or read-only when it is a system good, and reloads
        /// and moves back to it when the dialog returns true or reports saved data.
        /// </summary>
        private void EditRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            var goods = (GoodsGrid.SelectedItem as GoodsViewModel).GoodsInfo;
            Guid goodsId = Guid.Empty;
            if(goods != null)
            {
                goodsId= goods.ID;
            }
            var vmdAdd = new EditGoodsViewModel(goodsId, grpID);
            if (goods.IsSystem)
            {
                vmdAdd.ViewOnly = true;
            }
            var ioc = ServiceLocator.Get<IWindowDialogService>();
            var result = ioc.ShowDialog("", vmdAdd);
            if ((result == true) || (vmdAdd.isSavedData))
            {
                RefreshGrid();
                ScrollToGoodid(goodsId);
            }
        }

        /// <summary>
        /// The row is found by the vendor code in the clicked button's Tag, taking the first match
        /// in the current source; a good used in a receipt, as CheckIfHasRefences reports, is
        /// refused with an error message.
        /// </summary>
        private void DeleteRecordBtn_Click(object sender, RoutedEventArgs e)
        {
            if (LANLARELMessageBox.ShowYesNo("Видалити товар?", "", MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var goodsVms = Records.SourceCollection as List<GoodsViewModel>;
            var vendoCode = (sender as Button).Tag as string;
            var goodsInputForDelete = goodsVms.Where(p => p.GoodsInfo.VendorCode == vendoCode).FirstOrDefault();
            if (goodsInputForDelete == null)
                return;

            if (goodsEngine.CheckIfHasRefences(goodsInputForDelete.GoodsInfo.ID))
            {
                LANLARELMessageBox.ShowOK($"Операція не може бути виконана.\nНоменклатура «{goodsInputForDelete.GoodsInfo.Name}» використовується в чеку.", "", MessageBoxImage.Error);
                return;
            }
            goodsEngine.DeleteRecord(goodsInputForDelete.GoodsInfo);
            RefreshGrid();
        }

        /// <summary>
        /// Reads the per-firm "OneWayGoodsMessage" setting; while it is blank the notice is shown
        /// and search, import, export, editing, new group and the grid are disabled.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string oneWayGoodsMessage = string.Empty;
            MainData.GetCrtParam(VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId, "OneWayGoodsMessage", out oneWayGoodsMessage);
            if (!string.IsNullOrWhiteSpace(oneWayGoodsMessage))
            {
                MessageGoods.Visibility = Visibility.Collapsed;
                return;
            }
            MessageGoods.Visibility = Visibility.Visible;
            searchBlock.IsEnabled = btImport.IsEnabled = btExport.IsEnabled = btnEditGoods.IsEnabled = btnNewGroup.IsEnabled = gridBlock.IsEnabled = false;
        }

        /// <summary>
        /// Acknowledges the notice by storing 1 for the firm, so later loads skip it, then hides it
        /// and re-enables the controls that UserControl_Loaded disabled.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MainData.SetCrtParam(VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.FirmId, "OneWayGoodsMessage", 1);
            MessageGoods.Visibility = Visibility.Collapsed;
            btnNewGroup.IsEnabled = btnEditGoods.IsEnabled = btExport.IsEnabled = btImport.IsEnabled = searchBlock.IsEnabled = gridBlock.IsEnabled = true;
        }
    }
}
