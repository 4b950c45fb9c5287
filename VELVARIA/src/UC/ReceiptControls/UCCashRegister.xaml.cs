/*
 * Code-behind for the cash register view; it holds the click handlers of the create-receipt
 * drop-down button and its popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VELVARIA.LANLAREL;
using VELVARIA.ViewModels;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Логика взаимодействия для UCCashRegister.xaml
    /// </summary>
    public partial class UCCashRegister : UserControl
    {

        public UCCashRegister()
        {
            InitializeComponent();
        }

        private void UC_SizeChanged(object sender, SizeChangedEventArgs e)
        {
          

        }

        /// <summary>
        /// A click always sets the toggle to checked, so clicking the button again cannot uncheck
        /// it.
        /// </summary>
        private void CreateReceipt_DropDownBtn_Click(object sender, RoutedEventArgs e)
        {
            (sender as ToggleButton).IsChecked = true;
            
        }

        /// <summary>
        /// Any click that reaches the popup closes it.
        /// </summary>
        private void CreateReceipt_DropDown_Click(object sender, RoutedEventArgs e)
        {
            (sender as Popup).IsOpen = false;
        }
    }
}
