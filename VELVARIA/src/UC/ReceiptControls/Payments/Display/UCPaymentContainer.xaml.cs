/*
 * Hosts a payment detail view chosen by the DisplayMode dependency property. Setting DisplayMode
 * runs a static callback that puts a new card view or cash-with-remainder view into the
 * DetailedContent element. Any other mode leaves the current content in place.
 */
using VELVARIA.ViewModels.ReceiptViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments.Display
{
    /// <summary>
    /// Interaction logic for UCPaymentContainer.xaml
    /// </summary>
    public partial class UCPaymentContainer : UserControl
    {
        /// <summary>
        /// The default is PaymentDisplayType.Default, and WPF runs the callback only when the value
        /// changes, so no detail view exists until another mode is set.
        /// </summary>
        public static readonly DependencyProperty DisplayModeProperty = DependencyProperty.Register(
            "DisplayMode", typeof(PaymentDisplayType), typeof(UCPaymentContainer), new PropertyMetadata(PaymentDisplayType.Default, new PropertyChangedCallback(OnDisplaModeChanged)));
        public UCPaymentContainer()
        {
            InitializeComponent();
        }

        public PaymentDisplayType DisplayMode
        {
            get
            {
                return (PaymentDisplayType)this.GetValue(DisplayModeProperty);
            }
            set
            {
                this.SetValue(DisplayModeProperty, value);
            }
        }

        private static void OnDisplaModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mode = (PaymentDisplayType)e.NewValue;
            UCPaymentContainer container = (UCPaymentContainer)d;
            // Each change creates a new view instance, and that instance replaces the previous
            // view.
            switch (mode)
            {
                case PaymentDisplayType.Card:
                    container.DetailedContent.Content = new UCCardPaymentView();
                    break;
                case PaymentDisplayType.CashWithRemainder:
                    container.DetailedContent.Content = new UCCashPaymentView();
                    break;
            }
        }
    }
}
