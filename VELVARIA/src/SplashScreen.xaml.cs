/*
 * Start-up window that plays the logo animation and can show a message. Its close button either
 * exits the application or closes the current window.
 */
using System.Windows;
using WpfAnimatedGif;

namespace VELVARIA
{
    /// <summary>
    /// Вікно старту програми
    /// </summary>
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// App sets this to true so that closing the splash during start-up ends the application.
        /// </summary>
        public bool IsCloseAppIfCloseClick = false;

        public SplashScreen()
        {
            InitializeComponent();
            SetAnimationOptins();
        }

        private void SetAnimationOptins()
        {
            ImageBehavior.SetAutoStart(SplashLogo, false);
            ImageBehavior.SetAutoStart(SplashLogo, true);
        }

        public SplashScreen(string messageText)
        {
            InitializeComponent();
            // A null or empty message leaves edMessage unchanged.
            if (!string.IsNullOrEmpty(messageText))
                edMessage.Text = messageText;
            SetAnimationOptins();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (IsCloseAppIfCloseClick)
                System.Windows.Application.Current.Shutdown();
            else
                MainData.CloseCurrentWindow();
        }
    }
}
