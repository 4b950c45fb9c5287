/*
 * Code-behind for the application's main window. The constructor takes the view model from the
 * XAML DataContext or, failing that, from the service locator. Window_Loaded then hooks the
 * barcode scanner to a chosen keyboard device, and InitializeUserInformation sets up the user from
 * the login certificate. The window draws its own title bar: "maximized" means a Normal-state
 * window sized to the screen's working area, tracked in CurrentWndState rather than in
 * WindowState. Most buttons navigate by assigning vm.CurrentViewModel. Closing asks for
 * confirmation, with a stronger warning while a shift is open.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using VELVARIA.ViewModels;
using VELVARIA.Core.Infrastructure;
using VELVARIA.UC;
using VELVARIA.UC.Settings;
using Wpf = System.Windows;
using VELVARIA.UC.GoodsControls;
using VELVARIA.Core.Models;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Threading;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.MainHelpers;
using VELVARIA.Helpers;

namespace VELVARIA
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Wpf.Window
    {
        /// <summary>
        /// Every handler below uses this without a null check, so it must be set by the
        /// constructor.
        /// </summary>
        private ViewModels.MainWindowViewModel vm;
        /// <summary>
        /// When true, Window_Closing returns at once and the window closes without any prompt.
        /// </summary>
        public bool logout;
        /// <summary>
        /// Recorded when the user resizes by a border. SetNormalState falls back to 1024x768 while
        /// either dimension is still zero, as it is before any resize.
        /// </summary>
        private Wpf.Size LastChosedSize;

        /// <summary>
        /// Registered with a null default. The constructor binds it to the view model's command of
        /// the same name.
        /// </summary>
        public static readonly DependencyProperty MainMenuCommandProperty =
          DependencyProperty.Register("MainMenuCommand", typeof(System.Windows.Input.ICommand), typeof(MainWindow), new PropertyMetadata(null));

        public System.Windows.Input.ICommand MainMenuCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(MainMenuCommandProperty); }
            set { SetValue(MainMenuCommandProperty, value); }
        }

        public MainWindow()
        {
            // The constructor runs on the UI thread, so this stores the UI context for the helper
            // to post back to.
            MainHelper.Instance.uiContext = SynchronizationContext.Current;
            InitializeComponent();
            // The main tabs run the view model's menu command (TabControl_SelectionChanged).
            SetBinding(MainMenuCommandProperty, new System.Windows.Data.Binding(nameof(MainWindowViewModel.MainMenuCommand)));
            // The view model's OnClose runs when the dispatcher begins shutting down.
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            // The binding set above resolves against DataContext, so it picks up whichever view
            // model ends up there.
            vm = DataContext as MainWindowViewModel;

            if (vm == null)
            {
                vm = ServiceLocator.Get<MainWindowViewModel>();
                DataContext = vm;
            }
        }

        /// <summary>
        /// Only acts if Window_Loaded created the scanner manager. As a finalizer it runs during
        /// garbage collection, not on the UI thread.
        /// </summary>
        ~MainWindow()
        {
            if (MainData.BarcodeScanerManager != null)
            {
                // удалит свой хук WndProc
                MainData.BarcodeScanerManager.RemoveScanBarcodeWndProc();
            }
        }

        /// <summary>
        /// Custom window state. It is kept apart from Window.WindowState because maximizing is
        /// emulated with a Normal window.
        /// </summary>
        private enum WndState
        {
            IsMaximized,
            IsNormal,
            IsMinimized,
            IsResizing
        }

        private WndState state;

        private WndState CurrentWndState
        {
            get
            {
                return state;
            }

            // LocationChanged is watched only while maximized. Delegate equality compares target
            // and method, so the -= with a new delegate removes an earlier subscription.
            set
            {
                if (WndState.IsMaximized == value)
                {
                    this.LocationChanged += new EventHandler(MainWindow_LocationChanged);
                }
                else
                {
                    this.LocationChanged -= new EventHandler(MainWindow_LocationChanged);
                }

                state = value;
            }
        }

        /// <summary>
        /// By default the last keyboard device is used. A stored LASTKEYBOARD value wins only if it
        /// is non-empty and still present. With devices [A, B]: stored "A" uses A and writes
        /// nothing; stored "C" or empty uses B and saves "B"; stored "B" uses B and writes nothing.
        /// </summary>
        private void Window_Loaded(Object sender, RoutedEventArgs e)
        {
            MainData.BarcodeScanerManager = new BarcodeScanerManager();
            var keybs = BarcodeScanerManager.GetKeyboardDevices();
            if (keybs.Count > 0)
            {
                var keyb = keybs.Last();
                MainData.GetCrtParam(0, "LASTKEYBOARD", out string deviceScanParam);
                if (!string.IsNullOrEmpty(deviceScanParam) && deviceScanParam != keyb && keybs.Contains(deviceScanParam))
                {
                    keyb = deviceScanParam;
                }
                else if (keyb != deviceScanParam) {
                    MainData.SetCrtParam(0, "LASTKEYBOARD", keyb);
                }
             
                // The filter is set before the hook is added, so the hook only sees the selected
                // device. With no keyboards, neither is set up.
                MainData.BarcodeScanerManager.SetDeviceFilter(keyb);
                MainData.BarcodeScanerManager.AddBarcodeScanerWndProc(this);
            }
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            if (vm != null)
            {
                vm.OnClose();
            }
        }

        /// <summary>
        /// Uses the first login certificate and creates a user when the lookup returns an empty
        /// string. The rest runs only when the resolved user differs from the previous one, so a
        /// repeat call with the same certificate changes nothing. An empty certificate list throws
        /// into the catch below.
        /// </summary>
        public void InitializeUserInformation()
        {
            try
            {
                string oldUsr = MainHelper.Instance.UserID;
                var cert = MainData.LoginData.Certs[0];
                string usrID = MainHelper.Instance.GetUsrByCert(cert);
                if (usrID == string.Empty)
                {
                    usrID = MainHelper.Instance.CreateUserByCert(cert);
                }

                if (oldUsr != usrID)
                {
                    var usr = MainData.GetUserByID(usrID);
                    MainHelper.Instance.UserID = usrID;
                    MainHelper.Instance.CurrentCert = cert;
                    MainHelper.Instance.CurrentUser = usr;
                    MainHelper.Instance.LookForOpenedShift();
                    vm.UserID = usr.ID;
                    vm.UserFIO = usr.FIO;
                    vm.IsOffline = LANLAREL.LANLARELApi.CurrentRegister.OfflineMode;
                    // Resets navigation to the first main tab for the new user.
                    MainMenuTabControl.SelectedItem = MainMenuTabControl.Items[0];
                    MainHelper.Instance.MainWindowViewModel.FirmSelect.LoadFirms(usr.ID);
                    // The shared register list was first loaded before login, with no user.
                    ServiceLocator.Get<UCListOfShops>().InitializeShopsByUser(usrID, true);
                }
            }
            catch (Exception ex)
            {
                // The full exception text is shown and not rethrown, so the caller continues as if
                // initialization finished.
                LANLARELMessageBox.Show("Помилка при ініціалізіції головного вікна:" + "\r\n\r\n " + ex.ToString(),
                    App.UVAGA_MESSAGE, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A double click toggles maximize. Otherwise the window is dragged with Dragging set,
        /// which lets MainWindow_LocationChanged drop the maximized state. DragMove blocks until
        /// the button is released, and any exception it throws is ignored.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                BtnMaximizeMainWindow_Click(this, null);
                return;
            }

            try
            {
                this.minimized = false;
                this.Dragging = true;
                this.DragMove();
                this.Dragging = false;
            }
            catch (Exception ex) { }
        }

        #region start_span
        private bool Dragging = false;
        private bool minimized = false;

        private void BtnMinimizeMainWindow_Click(object sender, RoutedEventArgs e)
        {
            // Acts on the application's main window rather than this instance.
            Wpf.Application.Current.MainWindow.WindowState = Wpf.WindowState.Minimized;
        }

        private void BtnMaximizeMainWindow_Click(object sender, RoutedEventArgs e)
        {
            this.minimized = false;

            // Toggles between the emulated maximized state and the restored, centered normal
            // state.
            if (WndState.IsMaximized != this.CurrentWndState)
            {
                SetMaximazedState();
            }
            else
            {
                SetNormalState();
            }
        }

        /// <summary>
        /// A resize cursor showing during a size change means the user is dragging a border. The
        /// window then counts as normal and its new size is kept for later restores. Any other size
        /// change while maximized re-fits the window to the working area.
        /// </summary>
        private void UpdateMaximizedState(object sender, SizeChangedEventArgs e)
        {
            if (System.Windows.Forms.Cursor.Current == System.Windows.Forms.Cursors.SizeNESW ||
                System.Windows.Forms.Cursor.Current == System.Windows.Forms.Cursors.SizeWE ||
                System.Windows.Forms.Cursor.Current == System.Windows.Forms.Cursors.SizeNWSE ||
                System.Windows.Forms.Cursor.Current == System.Windows.Forms.Cursors.SizeNS)
            {
                CurrentWndState = WndState.IsNormal;
                LastChosedSize = new Wpf.Size(this.Width, this.Height);
                return;
            }

            if (WndState.IsMaximized == CurrentWndState)
            {
                SetMaximazedState();
            }
        }

        /// <summary>
        /// Subscribed only while maximized. Dragging a maximized window makes it normal, so later
        /// size changes no longer snap it back to the working area.
        /// </summary>
        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            if (WndState.IsMaximized == this.CurrentWndState)
            {
                if (this.Dragging)
                {
                    this.CurrentWndState = WndState.IsNormal;
                }
            }
        }

        /// <summary>
        /// A system maximize is converted into the emulated one: SetMaximazedState puts WindowState
        /// back to Normal and sizes the window by hand.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == Wpf.WindowState.Maximized)
            {
                SetMaximazedState();
            }
            else if (WindowState == Wpf.WindowState.Minimized)
            {
                this.minimized = true;
            }
        }

        /// <summary>
        /// Centers on the primary screen in device-independent units. Example: a 1920x1080 screen
        /// and a 1024x768 window give Left 960-512=448 and Top 540-384=156.
        /// </summary>
        private void SetNormalState()
        {
            this.CurrentWndState = WndState.IsNormal;

            if (LastChosedSize.Height != 0 && LastChosedSize.Width != 0)
            {
                this.Height = LastChosedSize.Height;
                this.Width = LastChosedSize.Width;
            }
            else
            {
                this.Height = 768;
                this.Width = 1024;
            }

            double scrW = SystemParameters.PrimaryScreenWidth;
            double scrH = SystemParameters.PrimaryScreenHeight;

            double wW = this.Width;
            double wH = this.Height;

            this.Left = scrW / 2 - wW / 2;
            this.Top = scrH / 2 - wH / 2;
        }

        private void SetMaximazedState()
        {
            // M11 is the horizontal device scale, e.g. 1.5 at 144 DPI. NaN or zero falls back to 1
            // so the divisions below stay finite.
            double dpiFactor = System.Windows.PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
            dpiFactor = (double.IsNaN(dpiFactor) || dpiFactor == 0) ? 1 : dpiFactor;

            System.Windows.Forms.Screen windowScreen = System.Windows.Forms.Screen.PrimaryScreen;
            if (!double.IsNaN(Left))
            {
                // Left and Top are multiplied by the DPI factor, so the screen lookup uses device
                // pixels.
                windowScreen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)(Left * dpiFactor), (int)(Top * dpiFactor)));
            }
            
            // WinForms working areas are in device pixels, so each value is divided by the factor.
            // Example: a 2880x1680 working area at 1.5 becomes a 1920x1120 window. WindowState
            // goes to Normal first so these explicit bounds take effect.
            Wpf.Application.Current.MainWindow.WindowState = Wpf.WindowState.Normal;
            Wpf.Application.Current.MainWindow.Left = (windowScreen.WorkingArea.Left / dpiFactor);
            Wpf.Application.Current.MainWindow.Top = (windowScreen.WorkingArea.Top / dpiFactor);
            Wpf.Application.Current.MainWindow.Width = (windowScreen.WorkingArea.Width / dpiFactor);
            Wpf.Application.Current.MainWindow.Height = (windowScreen.WorkingArea.Height / dpiFactor);
            // Set last, so LocationChanged is subscribed only after the window has been
            // repositioned.
            CurrentWndState = WndState.IsMaximized;
        }
        #endregion end_span

        private void BtnCloseMainWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Outside logout, the window is first brought out of the minimized state. Yes on either
        /// dialog lets the close proceed; any other answer cancels it. The open-shift check comes
        /// first, so that case gets only the warning dialog.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (logout)
            {
                return;
            }

            if (WindowState == Wpf.WindowState.Minimized)
            {
                SetMaximazedState();
            }

            var mh = MainHelper.Instance;
            if (mh != null && mh.IsShiftOpened)
            {
                string header =
                    "Увага!" + "\n" +
                    "У ПРРО не закрито зміну." + "\n\n" +
                     "Вийти з програми?";

                string button1 = "Вийти";
                string button2 = "Не виходити";

                if (LANLARELMessageBox.ShowYesNo(header, string.Empty, button1, button2) == System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
                return;
            }

            if (LANLARELMessageBox.ShowYesNo("Вийти з програми?", string.Empty, "Вийти", "Не виходити") == System.Windows.MessageBoxResult.Yes)
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void Click_RRONameMessage(object sender, RoutedEventArgs e)
        {
            try
            {
                // A cash register view opens only with an open shift and a passing register check.
                // If it is already current, nothing happens.
                if (!MainHelper.Instance.IsShiftOpened)
                {
                    LANLARELMessageBox.Show("Необхідно відкрити зміну");
                    return;
                }

                if (!MainData.IsCurrentRroRegisterOnFSCO())
                {
                    return;
                }

                if (vm.CurrentViewModel is CashRegisterViewModel)
                {
                    return;
                }

                // A new view model is created on each successful call.
                var modelView = new ViewModels.CashRegisterViewModel(null);

                vm.CurrentViewModel = modelView;
            }
            catch (BaseMessageException exeption)
            {
                // Message exceptions are logged and shown to the user; any other exception
                // propagates to the caller.
                Logger.LogException(exeption);
                LANLARELMessageBox.ShowOK(exeption.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, System.Windows.MessageBoxImage.Error);
            }
            catch
            {
                throw;
            }
        }

        public void SetWaitState(bool waitEnable, string message = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Виконується довга операція очікуйте закінченя.";
            }
        }

        private void ToolTipOfflinePanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero is passed when the current register has no RRO object.
            long num_fiscal = 0;
            if (LANLAREL.LANLARELApi.CurrentRegister.RRO != null)
            {
                num_fiscal = LANLAREL.LANLARELApi.CurrentRegister.RRO.NumFiscal;
            }

            vm.FillOfflineTimerPanelData(num_fiscal);
        }

        private void OfflineWndPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Resets the offline panel background to gray each time the panel loads.
            vm.OfflinePanelBackground = new SolidColorBrush(System.Windows.Media.Colors.Gray);
        }

        private void BtnCloseOfflinePanel_Click(object sender, RoutedEventArgs e)
        {
            // The panel stays open while the register is offline or in lock mode.
            if (!vm.IsOffline && !vm.IsLockMode)
            {
                vm.IsShowOfflinePanel = false;
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The TabControl itself is the command parameter. If no command is bound, nothing
            // runs.
            MainMenuCommand?.Execute(sender);
        }

        private void ScrollViewerMain_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scv = (ScrollViewer)sender;
            // Delta is negative when wheeling down, so the offset grows. Example: offset 300 with
            // delta -120 becomes 420. Marking the event handled keeps nested controls from
            // scrolling as well.
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void SettingBtn_Click(object sender, RoutedEventArgs e)
        {
            // A fresh settings control is created per click, unlike the views taken from the
            // service locator.
            UCSettingsMainWindow ucSettingsMainWindow = new UCSettingsMainWindow();
            vm.CurrentViewModel = ucSettingsMainWindow;
        }

        /// <summary>
        /// Метод для показу-прятання вузької панелі з інформацією про касира, зміну, стан РРО та ін.
        /// </summary>
        private void ShowHideInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between 85 and 330. Any height other than 85 collapses to 85.
            GridLength hide = new GridLength(85);
            GridLength show = new GridLength(330);

            if (vm.FirmSelect.InfoPanel.InfoPanelRowHeigth == hide)
                vm.FirmSelect.InfoPanel.InfoPanelRowHeigth = show;
            else
                vm.FirmSelect.InfoPanel.InfoPanelRowHeigth = hide;
        }
        /// <summary>
        /// Метод для закривання панелі зі списком Точок Продажу.
        /// </summary>
        private void CloseGoSettingBtn_Click(object sender, RoutedEventArgs e)
        {
            // When the accept and decline buttons are visible, pending changes are closed through
            // the command before returning to the shop list.
            vm.FirmSelect.InfoPanel.CloseGoSettingBtnVis = false;
            if (vm.FirmSelect.InfoPanel.AcceptDeclineBtnVis)
                vm.FirmSelect.CloseChangesCommand?.Execute(null);

            vm.CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
        }

        /// <summary>
        /// Метод для відкриття панелі зі списком Точок Продажу.
        /// </summary>
        private void GOSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Shows the close button that CloseGoSettingBtn_Click later hides.
            vm.FirmSelect.InfoPanel.CloseGoSettingBtnVis = true;
            vm.CurrentViewModel = ServiceLocator.Get<UCFirmSettings>();
        }

        public void DovidnikiPopupOpened()
        {
            // The popup takes focus before it opens.
            Dovidniki_popup.Focus();
            Dovidniki_popup.IsOpen = true;
        }

        private void Nomenklature_button_Click(object sender, RoutedEventArgs e)
        {
            // Each reference-book button shows its view from the service locator and closes the
            // popup.
            vm.CurrentViewModel = ServiceLocator.Get<UCGoodsView>();
            Dovidniki_popup.IsOpen = false;
        }

        private void Rates_button_Click(object sender, RoutedEventArgs e)
        {
            vm.CurrentViewModel = ServiceLocator.Get<UCRatesView>();
            Dovidniki_popup.IsOpen = false;
        }

        private void Dovidniki_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {            
            DovidnikiPopupOpened();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the help page through the system's URL handling.
            ProcessStartInfo sInfo = new ProcessStartInfo("https://tax.gov.ua/baneryi/programni-rro/video-lessons/");
            Process.Start(sInfo);
        }

        private void Groups_button_Click(object sender, RoutedEventArgs e)
        {
            vm.CurrentViewModel = ServiceLocator.Get<UCGroupsView>();
            Dovidniki_popup.IsOpen = false;
        }

        private void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens a web page through the system's URL handling.
            ProcessStartInfo sInfo = new ProcessStartInfo("https://tax.gov.ua/baneryi/programni-rro/");
            Process.Start(sInfo);
        }

        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the login page through the system's URL handling.
            ProcessStartInfo sInfo = new ProcessStartInfo("https://cabinet.tax.gov.ua/login");
            Process.Start(sInfo);
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Returns the main menu to its first tab.
            MainMenuTabControl.SelectedItem = MainMenuTabControl.Items[0];
        }
    }
}
