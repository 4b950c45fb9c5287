/*
 * Loads the sales receipt body's markup; the code-behind adds no behaviour of its own.
 */
using System.Windows.Controls;
using VELVARIA.Core.Models;
using VELVARIA.Core.Services;

namespace VELVARIA.UC.ReceiptControls.ReceiptVisualParts
{
    /// <summary>
    /// Interaction logic for UCSalesReceiptBody.xaml
    /// </summary>
    public partial class UCSalesReceiptBody : UserControl
    {
        public UCSalesReceiptBody()
        {
            InitializeComponent();          
        }

    }
}
