/*
 * Code-behind for a WPF user control whose only logic is the constructor call to
 * InitializeComponent that loads the declared XAML elements.
 */
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.CashRegister
{
    /// <summary>
    /// Interaction logic for UCInternetSalesOrder.xaml
    /// </summary>
    public partial class UCInternetSalesOrder : UserControl
    {
        public UCInternetSalesOrder()
        {
            InitializeComponent();
        }
    }
}
