/*
 * A password input built from a template that holds a TextBox named txtField and a PasswordBox
 * named pwdField. The text box shows Placeholder and is collapsed whenever the password has
 * non-blank content, so it acts as an overlaid hint. Password and SecurePassword read and write
 * the inner PasswordBox, so they work only after OnApplyTemplate has run.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.Helpers.CustomControls
{
    public class PasswordBox : Control
    {
        private TextBox txtField;
        /// <summary>
        /// Fully qualified because this class's own name, PasswordBox, hides the framework type
        /// inside this namespace.
        /// </summary>
        private System.Windows.Controls.PasswordBox pwdField;
        private string oldPass;

        /// <summary>
        /// Placeholder changes call SetPlaceholer. Before the template is applied txtField is null
        /// and nothing happens; TxtField_Loaded writes the text later.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register("Placeholder", typeof(string), typeof(PasswordBox), new PropertyMetadata(string.Empty, OnPropertyChanged));

        static PasswordBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
        }

        public override void OnApplyTemplate()
        {
            txtField = Template.FindName("txtField", this) as TextBox;
            txtField.Loaded += TxtField_Loaded;
            pwdField = Template.FindName("pwdField", this) as System.Windows.Controls.PasswordBox;
            pwdField.PasswordChanged += PwdField_PasswordChanged;
            oldPass = string.Empty;
        }

        private void TxtField_Loaded(object sender, RoutedEventArgs e)
        {
            SetPlaceholer();
        }

        private void PwdField_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {

            // Whitespace-only input counts as blank, so the placeholder stays visible for it.
            if (!string.IsNullOrWhiteSpace(pwdField.Password))
            {
                txtField.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtField.Visibility = Visibility.Visible;
            }
        }

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value);}
        }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox passwordBox)
            {
                passwordBox.SetPlaceholer();
            }
        }

        public void SetPlaceholer()
        {
            if (txtField is not null)
            {
                txtField.Text = Placeholder;
            }
        }

        public string Password
        {
            get
            {
                return pwdField.Password;
            }
            // A blank value replaces the existing password and re-shows the placeholder.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    txtField.Visibility = Visibility.Collapsed;
                    // Assigning pwdField.Password raises PasswordChanged, which checks placeholder
                    // visibility again as well.
                    pwdField.Password = value;
                    oldPass = pwdField.Password;
                    pwdField.PasswordChanged += PwdField_PasswordChanged;
                }
                else
                {
                    txtField.Visibility = Visibility.Visible;
                    pwdField.Password = value;
                    oldPass = pwdField.Password;
                }
            }
        }
        public SecureString SecurePassword
        {
            get { return pwdField.SecurePassword; }
        }

        private void EyeBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            EyeBtn_PreviewMouseLeftButtonUp(null, null);
        }

        private void EyeBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            txtField.Visibility = Visibility.Collapsed;
            pwdField.Visibility = Visibility.Visible;
            pwdField.Focus();
        }

        private void EyeBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txtField.Text = Password;
            txtField.Visibility = Visibility.Visible;
            pwdField.Visibility = Visibility.Collapsed;
        }
    }
}
