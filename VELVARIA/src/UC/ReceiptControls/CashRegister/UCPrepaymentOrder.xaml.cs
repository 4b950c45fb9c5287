/*
 * Code-behind for a WPF user control; the constructor only calls InitializeComponent to create the
 * elements declared in its XAML.
 */
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.CashRegister
{
    /// <summary>
    /// Interaction logic for UCPrepaymentOrder.xaml
    /// </summary>
    public partial class UCPrepaymentOrder : UserControl
    {
        public UCPrepaymentOrder()
        {
            InitializeComponent();
        }
    }
}
