/*
 * Code-behind for the control that sends a receipt by email; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Логика взаимодействия для UCSendReceiptOnEmail.xaml
    /// </summary>
    public partial class UCSendReceiptOnEmail : UserControl
    {
        public UCSendReceiptOnEmail()
        {
            InitializeComponent();
        }
    }
}
