using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments.Display
{
    /// <summary>
    /// Cash part of a shown payment: the change given back, when there is any.
    /// </summary>
    public partial class UCCashPaymentView : UserControl
    {
        public UCCashPaymentView()
        {
            InitializeComponent();
        }
    }
}
