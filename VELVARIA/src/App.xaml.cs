/*
 * Sets the Ukrainian culture for every thread and for WPF element formatting, then drives startup.
 * It rejects a second instance, shows the splash while Startup.Run initialises on a background
 * thread, builds the main window hidden and runs the login dialog. A successful login with at
 * least one certificate reveals the main window. A cancelled login, a missing certificate or an
 * exception during startup shuts the application down, and unhandled dispatcher exceptions are
 * shown, logged and end it too.
 */
using System;
using System.Windows;
using Ninject;
using VELVARIA.Core;
using VELVARIA;
using VELVARIA.Core.Infrastructure;
using System.Windows.Markup;
using VELVARIA.ViewModels;
using VELVARIA.Core.Utils;

namespace VELVARIA
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Default caption for the LANLARELMessageBox overloads that take none, also used for the
        /// certificate error below.
        /// </summary>
        internal static string UVAGA_MESSAGE = string.Empty;
        internal static string OK_MESSAGE = "Ок";
        
        
        /// <summary>
        /// The compatibility preference is set in the application constructor because it has to be
        /// fixed before any TextBox is created.
        /// </summary>
        public App()
        {
            //чтобы работало в конструкторах вьюшек
            FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
        }

        private bool IsSingleInstance()
        {
            //в timeoutSecond количество секунд ожидания
            return MainData.InitInstance(1);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Setting the default thread cultures as well as the current ones makes threads
            // started later, such as the Task.Run in Startup, format with uk-UA too.
            var language = new System.Globalization.CultureInfo("uk-UA");
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = language;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = language;
            System.Globalization.CultureInfo.CurrentUICulture = language;
            System.Globalization.CultureInfo.CurrentCulture = language;
            // WPF bindings format by FrameworkElement.Language, not by CurrentCulture, so that
            // default is overridden; such an override is allowed only once per type, which a
            // single OnStartup call keeps.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name)));
            base.OnStartup(e);
        }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (!IsSingleInstance()) {
                    LANLARELMessageBox.Show(
                        "Операція не може бути виконана.\nДана програма вже відкрита.",
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand
                    );
                    Application.Current.Shutdown();
                    return;
                }

                var start = new Startup();

                SplashScreen ss = new SplashScreen();
                ss.IsCloseAppIfCloseClick = true;

                // Creating the splash made it Application.MainWindow; clearing that keeps the
                // splash from counting as the main window.
                System.Windows.Application.Current.MainWindow = null;
                ss.Show();

                await start.Run();

                // Set before the real main window is assigned, so from here closing that window
                // ends the application.
                System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

                MainWindow m = new MainWindow();
                System.Windows.Application.Current.MainWindow = m;
                //конец загрузки. скрываем окно загрузки
                ss.Close();

                // Showing and at once hiding creates the main window's native handle while it
                // stays invisible during login.
                m.Show();
                m.Hide();

                VELVARIA.Views.LoginView lv = new VELVARIA.Views.LoginView();
                bool? isLogg = false;
                isLogg = lv.ShowDialog();
                // ShowDialog yields null or false unless the login dialog set DialogResult to
                // true, and both lead to the shutdown branch.
                if (isLogg != null && isLogg == true)
                {
                    if (MainData.LoginData.Certs == null || MainData.LoginData.Certs.Count == 0) {
                        LANLARELMessageBox.Show(
                           "Внутрішня помилка, не вдалося зв'язати сертіфікат з користувачем, програма працювати не може.",
                            App.UVAGA_MESSAGE,
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand
                        );
                        m.logout = true;
                        Application.Current.Shutdown();
                        return;
                    }
                    if (System.Windows.Application.Current?.MainWindow != null)
                    {
                        m.InitializeUserInformation();
                        m.Show();
                    }
                }
                else
                {
                    // The hidden main window closes without its "Вийти з програми?" question.
                    m.logout = true;
                    System.Windows.Application.Current?.Shutdown();
                }
                ss = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Внутрішня помилка: " + ex.Message +"\r\n\r\n"+ ex.StackTrace.ToString());
                Logger.Instance?.Stop();
                System.Windows.Application.Current?.Shutdown();
            }
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Щойно сталася неопрацьована помилка:" + e.Exception.Message + "\r\n\r\nІнформація для розробника:\r\n" + e.Exception.StackTrace, "VELVARIA. Внутрішня помилка", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            Core.Utils.Logger.LogException(e.Exception);
            // Marking the exception handled stops WPF's default crash handling, so the orderly
            // Shutdown below runs after the message and the log entry.
            e.Handled = true;
            Application.Current?.Shutdown();
        }
    }
}
