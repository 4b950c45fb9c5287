using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// View of ReceiptReturnEnterRRNViewModel: asks for the bank reference (RRN) of a card refund.
    /// </summary>
    public partial class UCReceiptReturnEnterRRN : UserControl
    {
        public UCReceiptReturnEnterRRN()
        {
            InitializeComponent();
        }
    }
}
