using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    /// <summary>
    /// Payment panel of a prepayment order: the prepaid and after-payment parts, in money and
    /// percent.
    /// </summary>
    public partial class UCPrepayment : UserControl
    {
        public UCPrepayment()
        {
            InitializeComponent();
        }
    }
}
