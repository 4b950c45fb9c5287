/*
 * Keeps a PasswordBox and the mail settings view model's EmailPassword in step, because
 * PasswordBox.Password cannot be data-bound. On load, the stored password is decrypted through
 * AESHelper and the plain text is handed to the box in a callback. Each later edit pushes the
 * box's SecurePassword to the DataContext.
 */
using VELVARIA.Core;
using VELVARIA.Core.Utils;
using System.Windows;
using System.Windows.Controls;
using VELVARIA.Helpers;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCMailSettings.xaml
    /// </summary>
    public partial class UCMailSettings : UserControl
    {
        public UCMailSettings()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Uses a dynamic call, so any DataContext with a settable EmailPassword works. A
            // DataContext without one fails at runtime with a binder exception.
            if (DataContext != null)
            {
                ((dynamic)this.DataContext).EmailPassword = ((PasswordBox)sender).SecurePassword;
            }
        }

        private void PasswordTxb_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as MailSettingsViewModel;
            if (viewModel != null)
            {
                // Setting Password raises PasswordChanged, so the handler above immediately writes
                // the box's SecurePassword back into EmailPassword.
                VELVARIA.Core.Utils.AESHelper.UseDecryptedSecureString(viewModel.EmailPassword, s => passwordTxb.Password = s);
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
