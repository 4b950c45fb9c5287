/*
 * Exposes two bindable values for the sales receipt header: a PaymentOrder and a prepayment order
 * number. Both are dependency properties with change callbacks. The callbacks only cast the
 * control and the new value, so a new value changes nothing in this code-behind.
 */
using VELVARIA.Core.Models;
using VELVARIA.UC.ReceiptControls;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.ReceiptVisualParts
{
    /// <summary>
    /// Interaction logic for UCSalesReceiptHeader.xaml
    /// </summary>
    public partial class UCSalesReceiptHeader : UserControl
    {

        public static readonly DependencyProperty PaymentOrderProperty =
                    DependencyProperty.Register("PaymentOrder", typeof(PaymentOrder),
                    typeof(UCSalesReceiptHeader), new PropertyMetadata(default(PaymentOrder), PaymentOrderChanged));

        /// <summary>
        /// Defaults to an empty string, so reading the property before any value is set gives an
        /// empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty PrepayOrdernumProperty =
            DependencyProperty.Register("PrepayOrdernum", typeof(string),
            typeof(UCSalesReceiptHeader), new PropertyMetadata(string.Empty, PrepayOrderNumChanged));

        /// <summary>
        /// WPF calls this only when the new value differs from the old one.
        /// </summary>
        private static void PaymentOrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var payState = (UCSalesReceiptHeader)d;
            var newOrder = (PaymentOrder)e.NewValue;
        }

        private static void PrepayOrderNumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (UCSalesReceiptHeader)d;
            var ordernum = (string)e.NewValue;
        }

        public UCSalesReceiptHeader()
        {
            InitializeComponent();          
        }

        /// <summary>
        /// Bindings set the value through SetValue directly, not through this wrapper.
        /// </summary>
        public string PrepayOrdernum
        {
            get { return (string)GetValue(PrepayOrdernumProperty); }
            set { SetValue(PrepayOrdernumProperty, value); }
        }

        public PaymentOrder PaymentOrder
        {
            get { return (PaymentOrder)GetValue(PaymentOrderProperty); }
            set { SetValue(PaymentOrderProperty, value); }
        }

    }
}
