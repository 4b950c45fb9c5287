using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    /// <summary>
    /// Payment panel of cash paid without change: only the sum to pay.
    /// </summary>
    public partial class UCSimplePayment : UserControl
    {
        public UCSimplePayment()
        {
            InitializeComponent();
        }
    }
}
