/*
 * Drives the main window: which content view model is shown, the header, the signed-in user and
 * the firm list, and the online, offline and lock indicators inherited from the offline panel base
 * class. Setting CurrentViewModel saves and disposes the outgoing view model, then adjusts the
 * firm info panel, the tab selection and the reference-book flags for the incoming one. IsOffline
 * and IsLockMode lead into ShowOfflinePanel, which picks the panel colour and message and
 * refreshes the offline timers for the current register. Several setters act on the main window
 * view model held by MainHelper rather than on this instance directly.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.Interfaces;
using VELVARIA.MainHelpers;
using VELVARIA.UC;
using VELVARIA.UC.GoodsControls;
using VELVARIA.UC.ReceiptControls;
using VELVARIA.UC.Settings;
using VELVARIA.ViewModels.Common;
using VELVARIA.ViewModels.Settings;


namespace VELVARIA.ViewModels
{
    public class MainWindowViewModel : ViewModelBaseWithOfflineOnlineLockPanel 
    {
        /// <summary>
        /// Id of the register whose offline limit triggered lock mode. FillOfflineTimerPanelData
        /// sets it and reads it back while locked, and IsLockMode resets it to 0 when the lock is
        /// cleared.
        /// </summary>
        public long LockRROId;
        public ICommand MainMenuCommand { get; }
        public SelectFirmViewModel FirmSelect { get; }

        private string headerText = " ";

        private string userID;
        private string userFIO;
        private string onlineMessage;
        private bool isOnline;
        private object currentViewModel;
        private string rrrNameMessage;
        private bool isComboShiftVisible;
        private bool isLockMode;
        private bool rroButtonEnabled;
        private Brush offlinePanelBackground;

        /// <summary>
        /// Starts with isOnline false, so IsOffline reads true, and no change notification is
        /// raised. The firm selector is created here so that it exists before UserID loads firms
        /// into it.
        /// </summary>
        public MainWindowViewModel()
        {
            MainMenuCommand = new RelayCommand(Menu);
            
            isOnline =false;
            userFIO = " ";
            onlineMessage = "Онлайн";
            isComboShiftVisible = true;

            InfoMessageVM = new InfoMessageViewModel();
            FirmSelect = new SelectFirmViewModel();
        }

        /// <summary>
        /// Отримати інформацію про поточну версію програми/конфігурації.
        /// </summary>
        public string CurrentVersion
        {
            get
            {
                // Reads ProductVersion from the file version resource of the executing assembly's
                // file on disk.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly()?.Location).ProductVersion;

            }
        }
        /// <summary>
        /// Визначає меню item.
        /// </summary>
        /// <value>The menu item.</value>
        public TabItem SelectedMenuItem { get; set; }

        /// <summary>
        /// Отримати або встановити текст заголовку. 
        /// </summary>
        /// <value>The header text.</value>
        public string HeaderText
        {
            get
            {
                return headerText;
            }
            set
            {
                headerText = value;
                OnPropertyChanged("HeaderText");
            }
        }
        public InfoMessageViewModel InfoMessageVM { get; }

        /// <summary>
        /// Встановіть меню.
        /// </summary>
        /// <param name="item">The item.</param>        
        private void Menu(object item)
        {
            // Expects the TabControl itself as the command parameter, and any other argument is
            // ignored.
            if (item is TabControl tabControl)
            {
                if (tabControl.SelectedItem is TabItem tabItem)
                {
                    tabItem.FontWeight = FontWeights.Bold;
                    
                    // Every item of the tab control must be a TabItem, because the loop casts each
                    // one.
                    foreach (TabItem menuItem in tabControl.Items)
                    {
                        if (menuItem != tabItem)
                        {
                            menuItem.FontWeight = FontWeights.Normal;
                        }
                    }

                    // Only the two named tabs switch the view. Any other tab name returns after
                    // the bold highlight has already moved to it.
                    switch (tabItem.Name)
                    {
                        case "AllRro":
                            CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
                            break;
                        case "OpeartionsJournal":
                            CurrentViewModel = ServiceLocator.Get<ReceiptHistoryViewModel>();
                            break;
                        default:
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Отримати або встановити користувачаID.
        /// </summary>
        /// <value>The user identifier.</value>
        public string UserID
        {
            get
            {
                return userID;
            }
            set
            {
                // A blank or null id is stored without loading firms. A non-blank id loads that
                // user's firms before the field is stored and the change is notified.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    FirmSelect.LoadFirms(value);
                }
                userID = value;
                OnPropertyChanged("UserID");
            }
        }

        /// <summary>
        /// Отримати або встановити фіо користувача.
        /// </summary>
        /// <value>The пользователя ФИО.</value>
        public string UserFIO
        {
            get
            {
                return userFIO;
            }
            set
            {
                userFIO = value;
                OnPropertyChanged("UserFIO");
            }
        }

        /// <summary>
        /// Отримати або встановити повідомлення online.
        /// </summary>
        /// <value>The online message.</value>
        public string OnlineMessage
        {
            get
            {
                return onlineMessage;
            }
            set
            {
                onlineMessage = value;
                OnPropertyChanged("OnlineMessage");
            }
        }

        public Brush OfflinePanelBackground
        {
            get
            {
                return offlinePanelBackground;
            }
            set
            {
                offlinePanelBackground = value;
                OnPropertyChanged("OfflinePanelBackground");
            }
        }

        /// <summary>
        /// Отримати або встановити стан online \ offline.
        /// </summary>
        /// <value><c>true</c> если [is online]; иначе, <c>false</c>.</value>
        public bool IsOffline
        {
            get
            {
                return !isOnline;
            }
            set
            {
                // Only isOnline is stored and IsOffline is always derived as its inverse, so both
                // names are notified.
                isOnline = !value;
                OnPropertyChanged("IsOnline");
                OnPropertyChanged("IsOffline");

                // Going offline shows the grey panel. Coming back online only clears lock mode on
                // MainHelper's main window view model, and only if it was on.
                if (!isOnline)
                {
                    ShowOfflinePanel(true, 0);
                }
                else if (isOnline && MainHelper.Instance.MainWindowViewModel.IsLockMode)
                {
                    MainHelper.Instance.MainWindowViewModel.IsLockMode = false;
                }

                // The status labels are reset only while the cash register view is shown.
                CashRegisterViewModel crvm = MainHelper.Instance.MainWindowViewModel.CurrentViewModel as CashRegisterViewModel;
                if (crvm != null)
                {
                    Action act = () =>
                    {
                        OfflineModeName = OnlineModeName = crvm.CashRegisterStatus = crvm.TimeToStartShiftOrOffline = String.Empty;
                    };
                    // When online, the labels are recomputed at once. Setting them to an empty
                    // string makes OfflineModeName and OnlineModeName derive their text again from
                    // the register's offline flag.
                    if (!IsOffline)
                    {
                        act();
                    }
                    else
                    {
                        // When offline, a background task polls every 500 ms until the current
                        // register's OfflineNextLocalNum is at least 2, then runs the same reset
                        // on the main thread.
                        Task.Run(() =>
                        {
                            do
                                Thread.Sleep(500);
                            while (LANLARELApi.CurrentRegister.RROState.OfflineNextLocalNum < 2);
                            MainData.RunSafeMetodInMainProc(act, false);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// typePanel 0 gives the grey offline panel and 1 gives the green online panel. Any other
        /// value gives the red lock panel with the blocked-operations message.
        /// </summary>
        public void ShowOfflinePanel(bool isVisible, int typePanel)
        {
            /* 
             * 0 - Офлайн - Сіра , 1 - Онлайн - Зелена , 2 - Блок - Червона
             */
            IsShowOfflinePanel = isVisible;
            var panelColor = typePanel == 1 ? Colors.Green : typePanel == 0 ? Colors.Gray : Colors.Red;
            this.OfflinePanelBackground = new SolidColorBrush(panelColor);
            var str = typePanel == 1 ? "Увага. Онлайн режим поновлено." : typePanel == 0 ? "Увага. Відсутній зв'язок з ФСКО. Програму переведено в режим «офлайн»." : "Увага! Перевищено офлайновий час. Здійснено перехід в режим «Заблоковано». Неможливе здійснення розрахункових операцій";
            OfflinePanelMessage = str;
            // The timer panel is refreshed only when the API has a current RRO, and its NumFiscal
            // is passed as the register id. In lock mode FillOfflineTimerPanelData swaps in
            // LockRROId instead.
            TransactionsRegistrarItem rro = LANLARELApi.CurrentRegister.RRO;
            if (rro != null)
                FillOfflineTimerPanelData(rro.NumFiscal);
        }

        public bool IsLockMode
        {
            get
            {
                return isLockMode;
            }
            set
            {
                // The field is set before ShowOfflinePanel runs. When this is MainHelper's main
                // window view model, FillOfflineTimerPanelData therefore already sees lock mode on
                // and does not set it again.
                isLockMode = value;

                if (isLockMode == false)
                {
                    LockRROId = 0;
                }
                // Setting both labels to "." hides them, because their getters show that marker as
                // an empty string.
                OfflineModeName = OnlineModeName = ".";

                OnPropertyChanged("IsLockMode");
                // LockModeName is computed from IsLockMode, so it is notified here.
                OnPropertyChanged("LockModeName");

                if (value)
                {
                    MainHelper.Instance.MainWindowViewModel.ShowOfflinePanel(true, 2);
                }
            }
        }

        /// <summary>
        /// Отримати або встановити можливість зміни зміни
        /// </summary>
        /// <value><c>true</c> если [is combo shift visible]; иначе, <c>false</c>.</value>
        public bool IsComboShiftVisible
        {
            get { return isComboShiftVisible; }
            set { isComboShiftVisible = value; OnPropertyChanged("IsComboShiftVisible"); }
        }

        /// <summary>
        /// Отримати або встановити повідомлення на кнопці переходу до каси.
        /// </summary>
        /// <value>The RRO name message.</value>
        public string RRONameMessage
        {
            get { return rrrNameMessage; }
            set
            {
                rrrNameMessage = value;
                OnPropertyChanged("RRONameMessage");
            }
        }

        public bool RROButtonEnabled
        {
            get
            {
                return rroButtonEnabled;
            }
            set
            {
                rroButtonEnabled = value;
                OnPropertyChanged("RROButtonEnabled");
            }
        }

        /// <summary>
        /// Отримати або встановити значення вибраного довідника
        /// </summary>
        /// <value><c>true</c> если [выбранное отображение]; иначе, <c>false</c>.</value>
        public bool SelectedDovidVisible { get; set; }

        /// <summary>
        /// Gets or sets the dovid visible.
        /// </summary>
        /// <value><c>true</c> если [dovид visible]; иначе, <c>false</c>.</value>
        public bool DovidVisible
        {
            // Inverse of SelectedDovidVisible, and it is notified by hand wherever
            // SelectedDovidVisible changes.
            get
            {
                return !SelectedDovidVisible;
            }
        }

        /// <summary>
        /// Отримати або встановити поточну модель відповідності перегляду
        /// </summary>
        /// <value>The current view model.</value>
        public object CurrentViewModel
        {
            get
            {
                return currentViewModel;
            }
            set
            {
                // The header is updated even when the same view model is set again. A view model
                // without IMainWindowTitle clears the header to null.
                IMainWindowTitle interfaceTitle = value as IMainWindowTitle;
                HeaderText = interfaceTitle != null ? interfaceTitle.WindowTitle : null;

                if (currentViewModel != value)
                {
                    // The outgoing view model is backed up and disposed before the field changes,
                    // so it should not be shown again after being replaced.
                    Backup();
                    currentViewModel = value;
                    OnPropertyChanged("CurrentViewModel");

                    // Pending edits on the firm panel are dropped when the firm settings are left,
                    // as its "Закрити" does; otherwise its edit button never shows again.
                    if (!(value is UCFirmSettings) && FirmSelect.InfoPanel.AcceptDeclineBtnVis)
                        FirmSelect.CloseChangesCommand.Execute(null);

                    if (value is UCListOfShops || value is UCFirmSettings)
                    {
                        // The firm info panel is visible only for the firm settings view. The shop
                        // list still calls ShowPanel, but with firmSet set to false.
                        FirmSelect.InfoPanel.ShowPanel(firmSet: value is UCFirmSettings);
                    }
                    else
                    {
                        FirmSelect.InfoPanel.HidePanel();
                    }

                    var current = value;

                    // Cash register and settings views are not tabs, so the tab selection is
                    // cleared.
                    if (current is UCCashRegister || current is CashRegisterViewModel || value is UCSettingsMainWindow)
                    {
                        SelectedMenuItem = null;
                        OnPropertyChanged("SelectedMenuItem");
                    }

                    // Rates, goods and groups views set SelectedDovidVisible, and any other view
                    // clears it.
                    SelectedDovidVisible = (current is UCRatesView || current is UCGoodsView || current is UCGroupsView);
                    OnPropertyChanged("SelectedDovidVisible");
                    OnPropertyChanged("DovidVisible");
                }
            }
        }

        public bool SwitchViewModel(string view)
        {
            return true;
        }
        public ICommand SwitchView
        {
            get
            {
                return new RelayCommand(o =>
                {
                    this.SwitchViewModel(o as string);
                });
            }
        }

        /// <summary>
        /// Відбувається при закритті програми.
        /// </summary>
        public void OnClose()
        {
            // Any failure while saving or disposing is swallowed, so closing the program is not
            // interrupted.
            try
            {
                this.Backup();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Робить резервну копію вікна.
        /// </summary>
        private void Backup()
        {
            if (currentViewModel == null)
                return;

            // Storage is saved before Dispose, so the view model still holds its state when it
            // writes it.
            if (currentViewModel is ILocalStorable)
            {
                 ( currentViewModel as ILocalStorable ).SaveStorage();
            }

            if ( currentViewModel is IDisposable)
            {
                (currentViewModel as IDisposable).Dispose();
            }
        }
    }
}
