/*
 * Shows the cash-payment panel and puts keyboard focus in its cash box once the control is loaded.
 * For a return receipt it hides itself entirely, so cash is not taken on a return.
 */
using VELVARIA.LANLAREL;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.CashRegister;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    public partial class UCCashPayment : UserControl
    {
        public UCCashPayment()
        {            
            InitializeComponent();
            Loaded += UCCashPayment_Loaded;
        }

        private void UCCashPayment_Loaded(object sender, RoutedEventArgs e)
        {
            CashTextbox.Focus();

            // A DataContext of any other type leaves vm null, and the panel stays visible.
            var vm = DataContext as CashRegisterOperation;

            if (vm != null && vm.ReceiptVM.SubType == LANLARELCheckDocumentSubType.CheckReturn)
            {
                Visibility = Visibility.Collapsed;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
