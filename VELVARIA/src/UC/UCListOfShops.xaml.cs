/*
 * Shows the current user's cash registers as tiles grouped by outlet. The user can search them by
 * fiscal number, filter them by outlet, open a work shift on one, register a new one, or refresh
 * their states from the tax service. InitializeShopsByUser builds the tiles from the user's
 * outlets, their registers and the opened shifts, and binds them through a grouped
 * ListCollectionView held in Records. UpdateFilter installs a predicate that reads
 * SelectedGOFilterValues and the search text whenever an item is tested. Shift status is refreshed
 * in place by UpdateRroShiftStatus when the main window's RROButtonEnabled changes, and the
 * refresh button runs UpdateRROStates_task, whose finally posts a forced reload to the UI thread.
 */
using VELVARIA.LANLAREL;
using VELVARIA.MainHelpers;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.ViewModels.GOandRRO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Models;
using System.Collections.ObjectModel;
using VELVARIA.ViewModels;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using System.Collections;

namespace VELVARIA.UC
{
    public partial class UCListOfShops : UserControl, IMainWindowTitle, INotifyPropertyChanged, IDisposable
    {
        string IMainWindowTitle.WindowTitle => "Всі каси";
        /// <summary>
        /// Search text. Every assignment rebuilds the view's predicate, even when the value is
        /// unchanged, and InitializeShopsByUser relies on this to reapply the filter to a freshly
        /// created view.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                OnPropertyChanged(nameof(Filter));
                UpdateFilter();
            }
        }
        /// <summary>
        /// Name of an outlet whose filter-box item is switched on at the next non-forced
        /// InitializeShopsByUser call. That call clears it afterwards, so it acts once.
        /// </summary>
        public string FilteredGO { get; set; } = string.Empty;
        private string _goName = string.Empty;
        /// <summary>
        /// Outlet names accepted by the predicate. While the list contains "Всі ГО", or is null or
        /// empty, no outlet restriction applies.
        /// </summary>
        public List<string> SelectedGOFilterValues { get; set; } = new List<string> { "Всі ГО"};
        private string _filter = string.Empty;
        /// <summary>
        /// When true, the next Loaded event forces a full reload instead of reusing the bound
        /// tiles. The handler then resets it.
        /// </summary>
        public bool IsNeedUpdate { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        ListCollectionView _records;



        List<BusinessUnit> goListInfo;
        /// <summary>
        /// Set by UpdateRROStates_task when at least one register state comes back from the tax
        /// service. BtnRefresh_from_DPS_Click reads it and clears it.
        /// </summary>
        bool isUpdateStatusRro = false;


        /// <summary>
        /// View over the tile collection. It is replaced on every rebuild, and
        /// FilterGO_OnFilterPropetyChanged reads its SourceCollection as an ObservableCollection of
        /// tiles.
        /// </summary>
        public ListCollectionView Records
        {
            get => _records;
            set
            {
                _records = value;
                OnPropertyChanged(nameof(Records));
            }
        }

        string _filterString;
        Task _fillRroTask;

        public CancellationTokenSource cancellationToken;
        static bool button_pressed;

        /// <summary>
        /// The control is its own DataContext, so XAML binds directly to Filter and Records. The
        /// handler goes through PropertyChangedEventManager, a weak event, so the long-lived main
        /// view model does not keep this control alive, and it reacts only to RROButtonEnabled.
        /// </summary>
        public UCListOfShops()
        {
            InitializeComponent();
            DataContext = this;
            PropertyChangedEventManager.AddHandler(MainHelper.Instance.MainWindowViewModel, OnShiftChanged, nameof(MainHelper.Instance.MainWindowViewModel.RROButtonEnabled));
        }

        /// <summary>
        /// Chooses which register to refresh. A pending MainData.CurrentUpdateRROID wins; otherwise
        /// the current register's fiscal number is used if positive. If both are 0, the call with 0
        /// refreshes every tile. The shared ID is reset to 0 afterwards, so each request is handled
        /// once.
        /// </summary>
        private void OnShiftChanged(object sender, PropertyChangedEventArgs e)
        {
            var RRO_NumFisk = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
            if (MainData.CurrentUpdateRROID == 0 && RRO_NumFisk > 0)
            {
                MainData.CurrentUpdateRROID = RRO_NumFisk;
            }
            UpdateRroShiftStatus(MainData.CurrentUpdateRROID);
            MainData.CurrentUpdateRROID = 0;
        }

        /// <summary>
        /// Lowercases the search text, removes every "фн", and trims it. For example, " ФН 4000123"
        /// becomes "фн 4000123", then " 4000123", then "4000123", which is matched as a substring
        /// of each tile's fiscal number.
        /// </summary>
        private void UpdateFilter()
        {
            if (_filter == null) _filter = String.Empty;
            var _filterString = _filter.ToLower().Replace("фн", "").Trim();

            if (_records == null) return;

            // Assigning Filter makes the view refresh at once. The lambda reads
            // SelectedGOFilterValues each time an item is tested, so a new outlet selection takes
            // effect on the next call here.
            _records.Filter = (e) =>
            {
                var item = e as ShopItemViewModel;
                if (item == null)
                    return false;

                // The outlet check runs before the text check, so a tile from an unselected outlet
                // is hidden even when the search box is empty.
                if (SelectedGOFilterValues != null && SelectedGOFilterValues.Count() > 0 )
                {
                    if (!SelectedGOFilterValues.Contains("Всі ГО") && !SelectedGOFilterValues.Contains(item.ShopName))
                    {
                        return false;
                    }
                }

                // A blank search shows every tile that passed the outlet check, including the
                // add-register tiles.
                if (string.IsNullOrWhiteSpace(_filterString))
                    return true;

                // Once there is search text, tiles without a fiscal number, such as the
                // add-register tiles, are hidden.
                if (item.FiscalNumber == null)
                    return false;

                // The IndexOf test is a case-insensitive substring match, so any part of the
                // number matches, not only a prefix.
                if (item.FiscalNumber.Contains(_filterString)
                    || item.FiscalNumber.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                return false;
            };
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the user's outlets that belong to the current register's firm. For one specific
        /// firm, recognised either by the selected firm's EDRPOU string or by the register's
        /// FirmId, only two fixed outlet IDs are kept.
        /// </summary>
        private List<BusinessUnit> GetShops(string UserID)
        {
            BusinessUnitEngine engine = ServiceLocator.Get<BusinessUnitEngine>();
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" ||
                LANLARELApi.CurrentRegister.FirmId == 34554363)
            {
                return engine.GetBusinessUnitsByUserID(UserID)
                    .Where(b => b.FirmID == LANLARELApi.CurrentRegister.FirmId)
                    .Where(b => b.ID == 333418 || b.ID == 333422).ToList();
            }
            else
            {
                return engine.GetBusinessUnitsByUserID(UserID).Where(b => b.FirmID == LANLARELApi.CurrentRegister.FirmId).ToList();
            }
        }

        /// <summary>
        /// Loads the user's registers for the given firms and groups them into a dictionary keyed
        /// by outlet ID. Outlets without registers get no key, which is why callers check
        /// ContainsKey. The same firm test as in GetShops limits the registers to the same two
        /// outlet IDs.
        /// </summary>
        private Dictionary<long, List<Rro>> GetGroupedRro(long[] firms, string UserID)
        {
            RroEngine rroEngine = ServiceLocator.Get<RroEngine>();
            Dictionary<long, List<Rro>> groupedRro = new Dictionary<long, List<Rro>>();

            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" ||
                LANLARELApi.CurrentRegister.FirmId == 34554363)
            {
                groupedRro = rroEngine.GetRroByFirm(firms, UserID, true, true)
                    .Where(t => t.BusinessUnitID == 333418 || t.BusinessUnitID == 333422)
                    .GroupBy(r => r.BusinessUnitID)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            else
            {
                groupedRro = rroEngine.GetRroByFirm(firms, UserID, true, true)
                    .GroupBy(r => r.BusinessUnitID)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }

            return groupedRro;
        }

        /// <summary>
        /// Оновлення списку з РРО
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="updateView"></param>
        public void InitializeShopsByUser(string UserID, bool updateView = false)
        {
            // When the list is already bound and no reload is forced, nothing is fetched. Only the
            // filter-box item named by FilteredGO is switched on.
            if (lvRROList.ItemsSource != null && updateView == false)
            {
                if (!string.IsNullOrWhiteSpace(FilteredGO))
                {
                    if (FilterGO?.FilterSource != null && FilterGO.FilterSource.Count() > 0)
                    {
                        foreach (var f in FilterGO.FilterSource)
                        {
                            if (f.DisplayName == FilteredGO)
                            {
                                f.Activate = true;
                            }
                        }
                    }
                }
                FilteredGO = string.Empty;
                return;
            }
            var timerServices = new Stopwatch();
            timerServices.Start();
            var listGOForFilter = new List<string>();
            listGOForFilter.Add("Всі ГО"); //Перший елемент

            // The list is unbound before the data is reloaded, so a later call that ends before
            // binding again finds ItemsSource null and rebuilds.
            lvRROList.ItemsSource = null;

            var businessUnitService = ServiceLocator.Get<BusinessUnitEngine>();
            List<BusinessUnit> shops = GetShops(UserID); 

            var rroService = ServiceLocator.Get<RroEngine>();
            var userService = ServiceLocator.Get<UserEngine>();
            var rroList = new ObservableCollection<ShopItemViewModel>();
            // Each collection gets its own lock object, which lets WPF bindings accept changes to
            // it from other threads.
            BindingOperations.EnableCollectionSynchronization(rroList, new object());

            var filterList = new ObservableCollection<FilterBox.FilterBoxItem>();
            BindingOperations.EnableCollectionSynchronization(filterList, new object());
            // Firm IDs are made distinct, so each firm is queried once. After GetShops they are
            // all the current register's firm.
            var firms = shops.GroupBy(sh => sh.FirmID).Select(g => g.Key).ToArray();
            var groupedRro = new Dictionary<long, List<Rro>>();
            groupedRro = GetGroupedRro(firms, UserID);

            // Opened shifts are fetched once and shared by every tile's UpdateShiftStatus call.
            var openedShifts = ServiceLocator.Get<IShiftEngine>().GetOpenedShifts();

            foreach (var shop in shops)
            {
                string shopName = shop.Name + " (" + shop.Address + ")";
                // One filter entry per outlet, in outlet order. Two outlets with the same name
                // produce two identical entries.
                listGOForFilter.Add(shop.Name);
                if (groupedRro.ContainsKey(shop.ID))
                {
                    foreach (var rro in groupedRro[shop.ID])
                    {
                        // A register with no allowed users gets no tile. The skip is logged with
                        // its local number and the user ID.
                        if (rro.AllowedUsers == null || rro.AllowedUsers.Count == 0)
                        {
                            Logger.LogInfo($"Відсутній доступ до каси {rro.LocalNumber} користувачу {UserID}");
                            continue;
                        };
                        // Перевірка того відкрита зміна у РРО чи ні
                        var lanlarelRroInfo = rro.StateResponse;
                        // Each tile starts with the register's cached state response. Its shift
                        // status then comes from the shared opened-shift list.
                        var shItem = new ShopItemViewModel(rro) { ShopName = shop.Name, KassirFIO = "", DPFState = lanlarelRroInfo };
                        shItem.UpdateShiftStatus(openedShifts, rro);

                        rroList.Add(shItem);
                    }
                }
                // The outlet's last tile registers a new register under it (IsButtonAddRRO).
                rroList.Add(new ShopItemViewModel { ShopName = shop.Name, IsButtonAddRRO = true, IsInformationVisible = false, Model = new Rro { BusinessUnitID = shop.ID } });
            }

            // "Всі ГО" starts active and is flagged as the all-items option. Every outlet entry
            // starts inactive.
            foreach (var go in listGOForFilter)
            {
                if (go.StartsWith("Всі ГО"))
                {
                    filterList.Add(new FilterBox.FilterBoxItem() { Activate = true, AllItemsFilterOption = true, DisplayName = go });
                }
                else
                {
                    filterList.Add(new FilterBox.FilterBoxItem() { Activate = false, DisplayName = go });
                }
            }

            FilterGO.FilterSource = filterList;

            // With no rows the plain collection is bound without grouping. Records is replaced
            // by a view over the empty collection, so the filter acts on no rows.
            if (rroList.Count == 0)
            {
                Records = new ListCollectionView(rroList);
                lvRROList.ItemsSource = rroList;
                SearchBoxRro.Source = rroList;
                return;
            }

            // The search box is given the whole tile collection, whatever the outlet filter.
            // FilterGO_OnFilterPropetyChanged narrows it later.
            SearchBoxRro.Source = rroList;
            var items = new ListCollectionView(rroList);


            InitializeNewSource(items);

            // Reassigning the same value runs the setter, which installs the predicate on the new
            // view and keeps the user's search after a reload.
            Filter = _filter;
            timerServices.Stop();
            Logger.LogInfo("InitShops " + timerServices.Elapsed.TotalSeconds);
        }

        private IEnumerable<Shift> GetOpenedShifts()
        {
            return ServiceLocator.Get<IShiftEngine>().GetOpenedShifts();
        }
        /// <summary>
        /// Binds the new view and groups it by ShopName, so each outlet's tiles, including its add
        /// tile, appear under one header.
        /// </summary>
        private void InitializeNewSource(ListCollectionView items)
        {
            Records = items;
            lvRROList.ItemsSource = items;
            var dataView = (CollectionView)CollectionViewSource.GetDefaultView(lvRROList.ItemsSource);
            var groupDescription = new PropertyGroupDescription("ShopName");
            dataView.GroupDescriptions.Add(groupDescription);
        }

        /// <summary>
        /// Оновлення статусів РРО 
        /// </summary>
        public void UpdateRroShiftStatus(long CurrentUpdateRRO = 0)
        {
            // With a positive ID, only the first tile whose RroID matches is reloaded from the
            // database together with its tax-service state, and then the loop stops. With 0, every
            // tile is updated from the opened-shift list with no model passed.
            if (lvRROList.ItemsSource != null)
            {
                var shifts = ServiceLocator.Get<IShiftEngine>().GetOpenedShifts();
                foreach (ShopItemViewModel vm in lvRROList.ItemsSource)
                {
                    if (CurrentUpdateRRO > 0)
                    {
                        if (CurrentUpdateRRO == vm.RroID)
                        {
                            RroEngine _rroService = ServiceLocator.Get<RroEngine>();
                            vm.Model = _rroService.GetRecord(vm.Model.ID);
                            vm.DPFState = Store.GetRROState(vm.RroID);
                            vm.IsShiftOpened = vm.Model.IsOpened;
                            vm.UpdateShiftStatus(shifts, vm.Model);
                            break;
                        }
                    }
                    else
                    {
                        vm.UpdateShiftStatus(shifts, null);
                    }
                }
            }
        }

        /// <summary>
        /// Opens or enters a shift on the clicked register. A fresh state is read from the tax
        /// service first. If the shift there is already open, the user enters it directly, either
        /// when it is this user's local shift or when they are chief cashier. Otherwise two
        /// conflict checks run, and only then is the open-shift dialog shown.
        /// </summary>
        private void btnOpenWorkPeriod_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var currentVM = (sender as Button)?.DataContext as ShopItemViewModel;
                CmdCashRegisterStateResp stateInfoInDPS = null;

                var originalCursor = Cursor;
                try
                {
                    Cursor = Cursors.Wait;
                    //перезачитати інформацію із ДПС
                    try
                    {
                        // A failed read is logged and leaves the state null. The open-shift branch
                        // is then skipped and the flow goes straight to the conflict checks and
                        // the dialog.
                        stateInfoInDPS = LANLARELApi.GetRROState(currentVM.RroID);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex.Message);
                    }

                    // Якщо зміна відкрита
                    if (stateInfoInDPS != null && stateInfoInDPS.ShiftState == ShiftState.Opened)
                    {
                        try
                        {
                            // Tax object items are loaded on demand. If they are still null
                            // afterwards, the search below is skipped.
                            if (LANLARELApi.CurrentRegister.TaxObjectItems == null)
                            {
                                LANLARELApi.CmdObjects();
                            }

                            TransactionsRegistrarItem tri = null;
                            if (LANLARELApi.CurrentRegister.TaxObjectItems != null)
                            {
                                foreach (var oi in LANLARELApi.CurrentRegister.TaxObjectItems)
                                {
                                    // Finds the first tax object that lists this register. The
                                    // state receives a clone of that object reduced to this one
                                    // registrar, and takes its ChiefCashier flag, which the next
                                    // check uses.
                                    tri = oi.TransactionsRegistrars.Where(tr => tr.NumFiscal == currentVM?.RroID).FirstOrDefault();
                                    if (tri != null)
                                    {
                                        stateInfoInDPS.taxObjectItems = new TaxObjectItem[] { oi.Clone() };
                                        stateInfoInDPS.taxObjectItems[0].TransactionsRegistrars = new TransactionsRegistrarItem[] { tri };
                                        stateInfoInDPS.ChiefCashier = oi.ChiefCashier;
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.Message);
                        }

                        // проверка на старшего кассира в РРО
                        if (currentVM?.RroID == MainHelper.Instance.OpenedShift?.RROID || stateInfoInDPS.ChiefCashier)
                        {
                            // вхід у зміну
                            if (!MainHelper.Instance.OpenNewShift(0.00m, currentVM.RroID))
                            {
                                return;
                            }
                        }

                        // Entering the shift succeeded, or it was already this register's local
                        // shift. The tile is marked active and the main window switches to the
                        // cash register view.
                        if (currentVM?.RroID == MainHelper.Instance.OpenedShift?.RROID)
                        {
                            currentVM.IsActiveModeOn = true;
                            //ініціалізуємо
                            MainHelper.Instance.MainWindowViewModel.CurrentViewModel = new CashRegisterViewModel(null);
                            return;
                        }
                    }
                }
                finally
                {
                    // Restores the cursor on every path out of the inner block, including the
                    // early returns.
                    Cursor = originalCursor;
                }

                // This is the shift opened by the current user and key anywhere, used to stop a
                // second shift on another register.
                Shift openedShift = ServiceLocator.Get<IShiftEngine>().GetOpenedShiftByUser(LANLARELApi.CurrentUserID, LANLARELApi.CurrentUserSubjectKeyId);

                // проверка чи не відкрив користувач юншу зміну
                if (currentVM != null && openedShift != null && openedShift.RROID != currentVM.RroID)
                {
                    // The user already has an open shift on a different register. The message
                    // names that register's fiscal number and the flow stops.
                    LANLARELMessageBox.ShowOK($"Користувачем {LANLARELApi.GetCashier()} наразі відкрито зміну у ПРРО з ФН {openedShift.RROID}",
                        App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Hand);
                    return;
                }
                // перевірка, що відкриту зміну в ДПС відкрив інший користувач
                // перевіряємо, що ключ відкрив старший касир
                // проверка на старшего кассира в РРО
                if (openedShift == null && currentVM != null && stateInfoInDPS != null &&
                    stateInfoInDPS.ShiftState == ShiftState.Opened &&
                    !String.Equals(LANLARELApi.CurrentUserSubjectKeyId, stateInfoInDPS.SubjectKeyId, StringComparison.OrdinalIgnoreCase) &&
                    !stateInfoInDPS.ChiefCashier)
                {
                    // Shown when the tax service has an open shift started under a different key
                    // and the user is not chief cashier. Key IDs are compared case-insensitively.
                    LANLARELMessageBox.ShowOK($"Зміну у ПРРО з ФН {currentVM.RroID} наразі відкрито користувачем {stateInfoInDPS.Name}, ідентифікатор ключа {stateInfoInDPS.SubjectKeyId}. " +
                                         $"Увійти у відкриту зміну може тільки цей користувач або старший касир",
                                                         App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Hand);
                    return;
                }



                // The dialog receives the tile. Only an explicit true result marks the tile active
                // with an opened period and switches to the cash register view.
                var dialog = new OpenNewShiftViewModel(currentVM);
                var dialogResult = ServiceLocator.Get<IWindowDialogService>().ShowDialog("", dialog);
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    currentVM.IsActiveModeOn = true;
                    currentVM.StateOfWorkingPeriod = WorkPeriodStatus.PeriodIsOpened;
                    //ініціалізуємо
                    MainHelper.Instance.MainWindowViewModel.CurrentViewModel = new CashRegisterViewModel(null);
                }
            }
            catch (BaseMessageException ex)
            {
                // Message exceptions are logged and shown to the user. Any other exception is
                // rethrown unchanged.
                Logger.LogException(ex);
                LANLARELMessageBox.ShowOK(ex.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Hand);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Registers a new register under the tile's outlet (the dialog can add an outlet too),
        /// then reloads the list.
        /// </summary>
        private void BtnAddRRO_Click(object sender, RoutedEventArgs e)
        {
            var tile = (sender as Button)?.DataContext as ShopItemViewModel;
            var dialog = new CreateNewRROViewModel();
            // The dialog's outlet list is preset to the clicked tile's outlet, or to 0 if the tile
            // or its model is missing.
            dialog.UpdateBusinesUnitsCombo(tile?.Model?.BusinessUnitID ?? 0);
            ServiceLocator.Get<IWindowDialogService>().ShowDialog("Нове ПРРО", dialog);
            // An outlet added with "+" in the dialog is kept even when the dialog is cancelled, so
            // the tiles and the firm panel's outlet list are reloaded either way.
            InitializeShopsByUser(MainHelper.Instance.UserID, true);
            MainHelper.Instance.MainWindowViewModel?.FirmSelect?.InfoPanel.UpdateListOfShopInfo();
        }

        private void LvRROList_Loaded(object sender, RoutedEventArgs e)
        {

            // The full reload happens only when IsNeedUpdate was set. Otherwise the bound tiles
            // are reused, and only the FilteredGO item is switched on.
            InitializeShopsByUser(MainHelper.Instance.UserID, IsNeedUpdate);

            if (IsNeedUpdate)
            {
                IsNeedUpdate = false;
            }
        }

        private void BtnRefresh_from_DPS_Click(object sender, RoutedEventArgs e)
        {
            // The tax server is pinged first. If it cannot be reached, a message is shown and
            // nothing runs.
            if (!LANLARELApi.PingLANLARELSrw())
            {
                LANLARELMessageBox.ShowOK("Не вдалося встановити з’єднання з сервером ДПС", App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Hand);
                return;
            }
            // The update runs under a wait box. Any exception it throws is logged here instead of
            // reaching the click handler.
            MainData.RunActionWithWaitBox(() =>
            {
                try
                {
                    this.UpdateRROStates_task();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }, "Зачекайте, оновлення даних");


            // The success message appears only if the update got at least one state back, and the
            // flag is cleared so the next click starts fresh.
            if (isUpdateStatusRro)
            {
                isUpdateStatusRro = false;
                LANLARELMessageBox.ShowOK("Оновлено інформацію по касам", App.UVAGA_MESSAGE,
                                                                           App.OK_MESSAGE, MessageBoxImage.Asterisk);
            }


        }

        public void UpdateRROStates_task()
        {
            try
            {
                // Sets the shared grpsign_no_ask flag. The inner loop below stops for the current
                // outlet as soon as this flag reads false.
                MainData.grpsign_no_ask = true;
                Logger.LogInfo("start UpdateRROStates_task()");
                // In offline mode nothing is checked. The finally block still posts a reload.
                if (LANLARELApi.CurrentRegister.OfflineMode)
                {
                    Logger.LogInfo("Неможлива перевірка каси в ofline режимі");
                    return;
                }

                string UserID = MainData.LoginData.UserId;

                //отримати адреса клієнтів з якими  робить працівник
                BusinessUnitEngine businessUnitService = ServiceLocator.Get<BusinessUnitEngine>();
                // Uses the same outlet selection as the tile list, including the two-outlet rule
                // for the special firm.
                List<BusinessUnit> shops = GetShops(UserID);

                RroEngine rroService = ServiceLocator.Get<RroEngine>();
                UserEngine userService = ServiceLocator.Get<UserEngine>();

                foreach (BusinessUnit shop in shops)
                {
                    foreach (var rro in rroService.GetRroByBusinessID(shop.ID))
                    {
                        if (!MainData.grpsign_no_ask) break;

                        // Only registers linked to this user are queried at the tax service.
                        if (rroService.GetRroUserLink(rro.ID, UserID) != null)
                        {
                            Logger.LogInfo("Перевірка каси " + rro.FiscalNumber);
                            try
                            {
                                long numFiscal = rro.FiscalNumber;
                                // The state is re-read with forceUpdate true, and both document
                                // fiscal numbers are left null.
                                bool forceUpdate = true;
                                long? DocFiscalNumberBeforeRst = null;
                                long? DocFiscalNumberAfterRst = null;
                                CmdCashRegisterStateResp sttSrv = LANLARELApi.GetRRODFSState(numFiscal, forceUpdate,
                                                                                        DocFiscalNumberBeforeRst, DocFiscalNumberAfterRst);
                                if (sttSrv != null)
                                {
                                    isUpdateStatusRro = true;
                                    // The service reports the shift closed on the register in use
                                    // while a cash register is open locally. On the main thread
                                    // the user is told, the shift's lost operations are recovered,
                                    // and the local shift is force-closed.
                                    if (LANLARELApi.CurrentRegister.RRO?.NumFiscal == rro.FiscalNumber && 
                                        MainHelper.Instance.CurrentCashRegister != null &&
                                        sttSrv.ShiftState == ShiftState.Closed)
                                    {
                                        MainData.RunSafeMetodInMainProc(() =>
                                        {
                                            LANLARELMessageBox.Show("Зміна була закрита на іншому пристрої.\nДля продовження роботи необхідно відкрити нову зміну");
                                            MainData.GetLostOprByShift(LANLARELApi.CurrentRegister.RRO.NumFiscal,
                                                            sttSrv, false, LANLARELApi.CurrentRegister.DbShiftId, false);

                                            MainData.ForceCloseClosedShift();
                                        }
                                        , false);
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one register is logged and a sign-error message may
                                // be shown. The loop then goes on to the next register.
                                Logger.LogException(ex);
                                MainData.ShowMsgIfNoAccBySignErr();
                            }
                            // Switching to offline mode mid-loop stops checking this outlet's
                            // remaining registers. The outer loop still moves to the next outlet.
                            if (LANLARELApi.CurrentRegister.OfflineMode)
                            {
                                break;
                            }
                        }
                    }

                }
            }
            finally
            {
                // The reload and the reset of button_pressed are posted to the main helper, so
                // they run after this method even when it returned early or threw.
                MainHelper.Instance.Post(() => InitializeShopsByUser(MainHelper.Instance.UserID, true));
                MainHelper.Instance.Post(() => button_pressed = false);
                MainData.ClearOprTmpInfo(false);
            }
            Logger.LogInfo("stop UpdateRROStates_task()");
        }

        private void SelectGO_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
             // Re-runs the predicate so a changed outlet selection is applied to the view.
             UpdateFilter();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Dispose()
        {
        }

        private void FilterGO_OnFilterPropetyChanged(object sender, List<string> selectedValues)
        {
            // Stores the selection for the predicate. The search box source is narrowed to the
            // tiles of the selected outlets, added outlet by outlet in selection order, or gets
            // the full collection when "Всі ГО" is among the values.
            SelectedGOFilterValues = selectedValues;
            var oldCollection = Records.SourceCollection as ObservableCollection<ShopItemViewModel>;
            var newCollection = new List<ShopItemViewModel>();

            if (selectedValues.Any(s => s == "Всі ГО"))
            {
                SearchBoxRro.Source = oldCollection;
            }
            else
            {
                foreach (var value in selectedValues)
                {
                    newCollection.AddRange(oldCollection.Where(r => r.ShopName == value));
                }
                SearchBoxRro.Source = newCollection;
            }

            
            UpdateFilter();
        }

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the tax service's web cabinet login address to Process.Start to open it.
            Process.Start("https://cabinet.tax.gov.ua/login");
        }
    }
}
