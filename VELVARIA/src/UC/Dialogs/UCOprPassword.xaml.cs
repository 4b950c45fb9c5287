using System.Windows;
using System.Windows.Controls;
using VELVARIA.ViewModels;

namespace VELVARIA.UC.Dialogs
{
    /// <summary>
    /// View of OprPasswordViewModel: the key's password for one operation.
    /// </summary>
    public partial class UCOprPassword : UserControl
    {
        public UCOprPassword()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A password box can't be bound, so the inner box's change is handed to the view model.
        /// </summary>
        private void PwdOpr_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is OprPasswordViewModel vm)
                vm.Password = pwdOpr.SecurePassword;
        }
    }
}
