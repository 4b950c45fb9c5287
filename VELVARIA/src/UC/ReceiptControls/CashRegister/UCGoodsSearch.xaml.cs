/*
 * Code-behind for a WPF user control; its constructor only runs InitializeComponent, which builds
 * the elements declared in the XAML markup.
 */
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows;
using System.Windows.Controls;
using VELVARIA.Core.Models;

namespace VELVARIA.UC.ReceiptControls.CashRegister
{
    /// <summary>
    /// Interaction logic for UCGoodsSearch.xaml
    /// </summary>
    public partial class UCGoodsSearch : UserControl
    {
        public UCGoodsSearch()
        {
            InitializeComponent();
        }
    }
}
