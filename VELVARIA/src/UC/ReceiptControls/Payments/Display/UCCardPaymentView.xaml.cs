/*
 * Card payment view that UCPaymentContainer creates for Card mode; its constructor only loads the
 * XAML markup.
 */
using VELVARIA.UC.ReceiptControls.CashRegister;
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments.Display
{
    public partial class UCCardPaymentView : UserControl
    {
        public UCCardPaymentView()
        {
            InitializeComponent();
        }
    }
}
