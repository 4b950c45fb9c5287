using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    /// <summary>
    /// Payment panel while no payment method is chosen: only the sum to pay.
    /// </summary>
    public partial class UCSimplePayment : UserControl
    {
        public UCSimplePayment()
        {
            InitializeComponent();
        }
    }
}
