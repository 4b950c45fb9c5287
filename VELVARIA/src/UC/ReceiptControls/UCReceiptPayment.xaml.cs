/*
 * Code-behind for a payment user control. Once loaded, it selects all text in whichever TextBox
 * holds keyboard focus, so typing replaces the current text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReceiptPayment : UserControl
    {
        public UCReceiptPayment()
        {
            InitializeComponent();
            Loaded += UCReceiptPayment_Loaded;            
        }

        private void UCReceiptPayment_Loaded(object sender, RoutedEventArgs e)
        {
            if (Keyboard.FocusedElement is TextBox textb)
            {
                textb.SelectAll();
            }
        }
    }
}
