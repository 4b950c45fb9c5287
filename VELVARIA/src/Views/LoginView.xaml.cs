/*
 * Login window code-behind with two tabs, one for a key file and one for a token, each listing
 * certificates from a chosen folder. The certificate combo boxes are bound to shared MainData
 * lists under a lock so other threads can change them, and saved paths and indexes are restored
 * once they are bound. Enter calls MainData.LoginEx with the active tab's fields, saves
 * parameters, and then lists the taxpayers returned, one per Tin, for the user to choose from. The
 * chosen firm is written to LANLARELApi.CurrentRegister before DialogResult becomes true. The same
 * file holds WaitView, a title-and-subtitle wait window, and WindowDialog, a dialog host that
 * closes when its view model asks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.MessageBox;
using VELVARIA.ViewModels;
using System.Diagnostics;
using System.Windows.Documents;

namespace VELVARIA.Views
{
    public partial class LoginView : Window
	{
        /// <summary>
        /// Reloading the file certificate list on lost focus or Return/Tab happens only while this
        /// is true; GetCertLst clears it.
        /// </summary>
        private bool isCertPathChange;
        /// <summary>
        /// Gates the token-folder reload in the lost-focus and key-down handlers.
        /// </summary>
        private bool isCertPathTokenChange;
        /// <summary>
        /// Created on the first Caps Lock warning and reused after that; its tick closes both
        /// warning popups.
        /// </summary>
        private DispatcherTimer capsWarningTimer;

        public LoginView()
        {
            try
            {
                InitializeComponent();

                WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Hands MainData a callback for refreshing the token name; the callback marshals
                // onto the UI thread, so other threads may call it.
                MainData.SafeShowTokenNm = SafeShowTokenNm;

                mCmbCerts.ItemsSource = MainData.mLstCertCmb;

                // Lets code on other threads change the bound list while holding
                // MainData._itemsLock, without WPF raising a cross-thread error.
                BindingOperations.EnableCollectionSynchronization(MainData.mLstCertCmb, MainData._itemsLock);


                mCmbCertsToken.ItemsSource = MainData.mLstCertTokenCmb;

                BindingOperations.EnableCollectionSynchronization(MainData.mLstCertTokenCmb, MainData._itemsLock);

                // After the lists are bound: a saved certificate's index is kept only when the
                // combo box already has its items.
                LoadParam();

            }
            catch (Exception ex)
            {
                // Any failure while building the window shows the full exception, logs it and
                // shuts the application down; Application.Current may be null, hence the
                // null-conditional call.
                LANLARELMessageBox.Show(ex.ToString(), App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                Logger.LogError("Internal programm error: " + ex);
                Application.Current?.Shutdown();
            }

            // Focuses the Enter button of the selected tab; with no tab selected a detached button
            // is returned, so focus does not change.
            GetCurrentEnterBtn().Focus();
        }

        private void LoadParam()
        {
            string certPath;
            int certFileIndex;
            string certPathToken;
            int certTokenIndex;
            bool? StorePunchLastLogin;
            // The controls are filled only when MainData.LoadParam returns true; otherwise they
            // keep their XAML values.
            var boolResult = MainData.LoadParam(out certPath, out certFileIndex, out certPathToken, out certTokenIndex, out StorePunchLastLogin, true);
            if (boolResult)
            {
                edCertPath.Text = certPath;
                mCmbCerts.SelectedIndex = certFileIndex;
                edCertPathToken.Text = certPathToken;
                mCmbCertsToken.SelectedIndex = certTokenIndex;

                // Both tabs share one saved flag, so both checkboxes get the same value.
                checkLoginSavePwd2.IsChecked = checkLoginSavePwd.IsChecked = StorePunchLastLogin;
            }
        }

        private void SaveParam()
        {
            // Only the active tab's checkbox counts; both paths are saved whichever tab is active.
            var isSavePassword =
                TabTokenKey.IsSelected ? checkLoginSavePwd2.IsChecked.Value : checkLoginSavePwd.IsChecked.Value;
            MainData.SaveParam(edCertPath.Text, edCertPathToken.Text, isSavePassword);
        }


        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void BtnCloseLogin_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller of ShowDialog that login was cancelled.
            DialogResult = false;
            Close();
        }

        void SafeShowTokenNm()
        {

            // Dispatcher.Invoke blocks the caller until the UI thread has run the update.
            this.Dispatcher.Invoke(() =>
            {
                // With no token the not-found message is shown; otherwise the manufacturer ID and
                // label, joined by a space.
                edTokenName.Text = MainData._Token == null ?
                    "Захищений носій не знайдено" :
                    $"{MainData._Token.Value.TokenManufacturerID} {MainData._Token.Value.TokenLabel}";
            });
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to start the browser is caught and reported in an error box.
                System.Diagnostics.Process.Start("https://portal.example/Help");
            }
            catch
            {
                LANLARELMessageBox.ShowOK("Не вдалося відкрити сторінку", MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Picks the Enter button of the active tab: Tag "FileKey" means the file tab, and any
        /// other tab is the token tab.
        /// </summary>
        private Control GetCurrentEnterBtn()
        {
            if (LoginTab.SelectedItem is TabItem selected)
            {
                // The Tag is an object: compared as a string, since a string read from XAML is
                // not the same instance as the literal.
                if (selected.Tag as string == "FileKey")
                {
                    return BtnEnterFileKey;
                }
                else
                {
                    return BtnEnterTokenKey;
                }
            }
            else
            {
                return new Button();
            }
        }
        private async void BtnEnter_Click(object sender, RoutedEventArgs e)
        {
          
            // Disabled first so a second click cannot start another login while this one runs.
            GetCurrentEnterBtn().IsEnabled = false;

            // Yields to the dispatcher so the disabled button is drawn before the synchronous
            // login blocks the UI thread.
            await System.Threading.Tasks.Task.Delay(50);

            var prevCursor = Cursor;
            Cursor = Cursors.Wait;
            try
            {
                var isSavePassword = TabTokenKey.IsSelected ? checkLoginSavePwd2.IsChecked.Value : checkLoginSavePwd.IsChecked.Value;

                // Each argument comes from the active tab: path, password, token flag, save flag
                // and selected certificate index. Parameters are saved only when it returns true.
                if (MainData.LoginEx(TabTokenKey.IsSelected ? edCertPathToken.Text : edCertPath.Text,
                    TabTokenKey.IsSelected ? edTokenPwd.Password : pwdTextControl.Password,
                    TabTokenKey.IsSelected, isSavePassword,
                    TabTokenKey.IsSelected ? mCmbCertsToken.SelectedIndex : mCmbCerts.SelectedIndex, 0L))
                {
                    SaveParam();

                    // Keeps the first item for each Tin: items with Tins A, B, A give a list of A
                    // then B.
                    var firms = new List<TaxObjectItem>();
                    if (MainData.TaxObjectItems != null && MainData.TaxObjectItems.Count() > 0)
                    {
                        foreach (var item in MainData.TaxObjectItems)
                        {
                            if (!firms.Any(i=>i.Tin == item.Tin))
                            {
                                firms.Add(item);
                            }
                            
                        }
                        // Switches from the login panel to the firm-choice panel; with no tax
                        // objects the window stays on the login panel.
                        FirmList.ItemsSource = firms;
                        LoginDataGrid.Visibility = Visibility.Collapsed;
                        ChoseFirmGrid.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                // Runs even if LoginEx throws, so the cursor and the Enter button always come
                // back.
                Cursor = prevCursor;
                GetCurrentEnterBtn().IsEnabled = true;
            }
        }

        #region "SECTION 1"

        // SECTION 1 - Selecting Key File Path

        string edCertPathBtnGetCertPath_Click(string text)
        {
            // The folder dialog opens at the current path; the list is reloaded only when the user
            // confirms with OK.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.SelectedPath = edCertPath.Text;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    edCertPath.Text = dlg.SelectedPath;
                    GetCertLst(edCertPath.Text);
                }
            }
            return edCertPath.Text;
        }
        private void BtnGetCertPath_Click(object sender, RoutedEventArgs e)
        {
            edCertPathBtnGetCertPath_Click(edCertPath.Text);
        }

        private bool GetCertLst(string dir)
        {

            // The current selection is passed by ref so MainData.GetCertLst can return the index
            // to select after rebuilding the list.
            int index = mCmbCerts.SelectedIndex;

            var result = MainData.GetCertLst(dir, false, ref index, false);
            // A fresh copy of the rebuilt list is assigned so the combo box shows the new items
            // before the returned index is applied.
            mCmbCerts.ItemsSource = MainData.mLstCertCmb.ToList();
            mCmbCerts.SelectedIndex = index;

            // Cleared so lost focus or Return/Tab do not reload the same folder again.
            isCertPathChange = false;
            return result;
        }



        #endregion

        #region "SECTION 2"

        // SECTION 2 - Token operations

        public bool GetCertLstToken(string dir)
        {
            int index = mCmbCertsToken.SelectedIndex;

            // Same call as for files, but with the token flag set; the results are read from the
            // token lists.
            var result = MainData.GetCertLst(dir, true, ref index, false);
            mCmbCertsToken.ItemsSource = MainData.mLstCertTokenCmb.ToList();
            mCmbCertsToken.SelectedIndex = index;
            return result;
        }
        string edCertPathTokenBtnGetCertPath_Click(string text)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    edCertPathToken.Text = dlg.SelectedPath;

                    // A token search starts only when loading the token certificate list returns
                    // true.
                    if (GetCertLstToken(edCertPathToken.Text))
                    {
                        MainData.StartFindToken();
                    }
                }
            }
            return edCertPathToken.Text;
        }
        private void BtnGetCertPathToken_Click(object sender, RoutedEventArgs e)
        {
            edCertPathTokenBtnGetCertPath_Click(edCertPathToken.Text);
        }


        #endregion


        private void TabCtrl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so changes in combo boxes inside the tabs reach
            // this handler too; each one starts a token search while the token tab is active.
            if (TabTokenKey.IsSelected)
            {
                MainData.StartFindToken();
            }
        }

        private void mCmbCerts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = mCmbCerts.SelectedIndex;
            // An index of -1 means nothing is selected, so the watermark shows instead.
            if (index >= 0)
            {
                // Takes the certificate from mLstCerts at the combo box's index, so that list and
                // mLstCertCmb must stay in the same order.
                MainData.mCertBuffer = MainData.mLstCerts[index].Cert;
                cmbFileCertWatermark.Visibility = Visibility.Collapsed;
            }
            else
            {
                cmbFileCertWatermark.Visibility = Visibility.Visible;
            }
        }

        private void mCmbCertsToken_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = mCmbCertsToken.SelectedIndex;
            if (index >= 0)
            {
                // Same index rule for the token lists; a new token search also starts while the
                // token tab is active.
                MainData.mCertBufferToken = MainData.mLstCertsToken[index].Cert;
                mCmbCertsTokenWatermark.Visibility = Visibility.Collapsed;
                if (TabTokenKey.IsSelected)
                {
                    MainData.StartFindToken();
                }
            }
            else
            {
                mCmbCertsTokenWatermark.Visibility = Visibility.Visible;
            }
        }

        private void EdCertPath_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isCertPathChange)
            {
                GetCertLst(edCertPath.Text);
            }
        }

        private void EdCertPathToken_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isCertPathTokenChange)
            {
                GetCertLstToken(edCertPathToken.Text);
            }
        }

        private void EdCertPath_KeyDown(object sender, KeyEventArgs e)
        {
            if (isCertPathChange)
            {
                // Return or Tab confirms a typed path; other keys leave the list as it is.
                if (e.Key == Key.Return || e.Key == Key.Tab)
                {
                    GetCertLst(edCertPath.Text);
                }
            }
        }

        private void EdCertPathToken_KeyDown(object sender, KeyEventArgs e)
        {
            if (isCertPathTokenChange)
            {
                if (e.Key == Key.Return || e.Key == Key.Tab)
                {
                    GetCertLstToken(edCertPathToken.Text);
                }
            }
        }

        private void OnOpenHttpLinkCommand(object sender, RoutedEventArgs e)
        {
            // Only Hyperlink senders open their NavigateUri; failures to start a process are
            // swallowed.
            var hp = sender as Hyperlink;
            try
            {
                if (hp != null)
                {
                    Process.Start(hp.NavigateUri.ToString());
                }
            }
            catch (System.Exception) { }
        }

        private void TxtAllRightsReserved_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        { 
            
        }

        private void pwdTextControl_GotFocus(object sender, RoutedEventArgs e)
        {
            var passwordControl = sender as Control;
            // The control's Tag picks the popup to show; any other Tag value does nothing.
            switch (passwordControl.Tag.ToString())
            {
                case "pwdTokenKey":
                    ShowCapsWarning(CapsWarningTokenKey);
                    break;
                case "pwdFileKey":
                    ShowCapsWarning(CapsWarningFileKey);
                    break;
            }
        }

        private void pwdTextControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving either password box closes both popups.
            CapsWarningTokenKey.IsOpen = false;
            CapsWarningFileKey.IsOpen = false;
        }

        private void pwdTextControl_KeyDown(object sender, KeyEventArgs e)
        {
            var passwordControl = sender as Control;
            switch (passwordControl.Tag.ToString())
            {
                case "pwdTokenKey":
                    ShowCapsWarning(CapsWarningTokenKey);
                    break;
                case "pwdFileKey":
                    ShowCapsWarning(CapsWarningFileKey);
                    break;
            }
        }

        private void ShowCapsWarning(Popup popup)
        {
            // Caps Lock state is read through Windows Forms. When it is on, the popup opens and
            // the timer is restarted for 3000 ms; its tick closes the popups.
            if (System.Windows.Forms.Control.IsKeyLocked(System.Windows.Forms.Keys.CapsLock))
            {
                if (capsWarningTimer == null)
                {
                    capsWarningTimer = new DispatcherTimer();
                }
                popup.IsOpen = true;
                capsWarningTimer.Interval = TimeSpan.FromMilliseconds(3000);
                capsWarningTimer.IsEnabled = true;
                capsWarningTimer.Tick += CapsWarningTimer_Tick;
            }
            else
            {
                // With Caps Lock off, only this popup is closed.
                popup.IsOpen = false;
            }
        }

        private void CapsWarningTimer_Tick(object sender, EventArgs e)
        {
            CapsWarningFileKey.IsOpen = false;
            CapsWarningTokenKey.IsOpen = false;
        }

        private void CapsWarning_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var popupControl = sender as Popup;
            // Clicking a popup closes it.
            popupControl.IsOpen = false;
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // A Popup does not move with its window, so both close when the window moves.
            CapsWarningFileKey.IsOpen = false;
            CapsWarningTokenKey.IsOpen = false;
        }

        private void ButtonCert_Click(object sender, RoutedEventArgs e)
        {
            // One folder choice fills both path fields and loads the file list; a token search
            // starts when that load returns true.
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    edCertPathToken.Text = dlg.SelectedPath;
                    edCertPath.Text = dlg.SelectedPath;
                    if (GetCertLst(edCertPathToken.Text))
                    {
                        MainData.StartFindToken();
                    }                    
                }
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Routes by button Name; any other name does nothing.
            switch ((sender as Button).Name)
            {
                case "FileCertBtn":
                    edCertPathBtnGetCertPath_Click(string.Empty);
                    break;
                case "TokenBtn":
                    edCertPathTokenBtnGetCertPath_Click(string.Empty);
                    break;
            }
        }

        private void ChoseFirmBtn_Click(object sender, RoutedEventArgs e)
        {
            if (FirmList.SelectedItem is TaxObjectItem item)
            {
                // The firm ID is looked up by Tin, and the single-tax text is one of two fixed
                // Ukrainian phrases chosen by item.SingleTax.
                LANLARELApi.CurrentRegister.FirmId = DataHelper.GetFirmIDByTin(item.Tin);
                LANLARELApi.CurrentRegister.SingleTaxProperty = item.SingleTax ? "є платником" : "не є платником";
                LANLARELApi.CurrentRegister.IsChiefCashier = item.ChiefCashier;
            }
            // A true DialogResult closes the modal window and tells its caller that login
            // succeeded.
            DialogResult = true;
        }

        private void FirmList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The choose button stays disabled until the first selection in the firm list.
            ChoseFirmBtn.IsEnabled = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Returns to the login panel; the firm list keeps its items until the next successful
            // login.
            LoginDataGrid.Visibility= Visibility.Visible;
            ChoseFirmGrid.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateNotificationManager.Run();
        }
    }

    public partial class WaitView : Waiter
    {
        /// <summary>
        /// DataContext is the window itself so XAML can bind TitleText and SubText; the default
        /// title is a Ukrainian "please wait" text.
        /// </summary>
        public WaitView()
        {
            InitializeComponent();
            DataContext = this;
            TitleText = "Зачекайте...";
        }

        public WaitView(string subText)
            : this()
        {
            SubText = subText;
        }

        /// <summary>
        /// Chaining runs the parameterless constructor first, then sets SubText, then replaces the
        /// default title with titleText.
        /// </summary>
        public WaitView(string titleText, string subText)
            : this(subText)
        {
            TitleText = titleText;
        }

        public string TitleText { get; private set; }
        public string SubText { get; private set; }
    }

    public partial class WindowDialog : BaseDialog
    {
        /// <summary>
        /// Becomes true once the window has closed, so a late close request from the view model
        /// does not set DialogResult on a closed window, which WPF rejects with an exception.
        /// </summary>
        private bool _isClosed;

        public string Caption { set { CaptionMessage.Text = value; } }

        public WindowDialog()
        {
            InitializeComponent();
            // Each new DataContext of the presenter is checked, so every view model that can ask
            // to close gets hooked.
            DialogPresenter.DataContextChanged += DialogPresenterDataContextChanged;
            Closing += OnWindowClosing;
            Closed += DialogWindowClosed;
        }

        public void CloseManually()
        {
            DialogResult = false;
            Close();
        }

        public void OkManually()
        {
            DialogResult = true;
            Close();
        }

        private void DialogWindowClosed(object sender, EventArgs e)
        {
            _isClosed = true;
        }

        private void DialogPresenterDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            switch (e.NewValue)
            {
                case IDialogResultVMHelper viewModel:
                    // The second argument is a callback that removes the given handler from
                    // viewModel.RequestCloseDialog.
                    viewModel.RequestCloseDialog += EventHandlerUtils.MakeWeak<RequestCloseDialogEventArgs>
                        (DialogResultTrueEvent,
                            eh => viewModel.RequestCloseDialog -= eh);
                    break;
            }
        }


        private void DialogResultTrueEvent(
             object sender,
             RequestCloseDialogEventArgs eventargs)
        {
            if (_isClosed)
            {
                return;
            }
            // Setting DialogResult on a window shown with ShowDialog closes it.
            DialogResult = eventargs.DialogResult;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer pressed; that exception is
                // ignored.
                DragMove();
            }
            catch (Exception)
            { }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close path, including Escape, the close button and a DialogResult set
            // by the view model, so the view model always hears of it.
            if (DataContext is IWindowDialogWatcher vm)
            {
                vm.DialogClosing();
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape closes without setting DialogResult, so ShowDialog returns false.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
