/*
 * Code-behind for a WPF user control whose constructor only calls InitializeComponent to build the
 * visual tree declared in its XAML.
 */
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.CashRegister
{
    /// <summary>
    /// Interaction logic for UCAfterPaymentOrder.xaml
    /// </summary>
    public partial class UCAfterPaymentOrder : UserControl
    {
        public UCAfterPaymentOrder()
        {
            InitializeComponent();
        }
    }
}
