/*
 * Hosts exactly one payment panel, chosen by the bindable PayState. Each change of PayState
 * rebuilds CurrentPayment's content through SetPayment, creating a new panel instance and dropping
 * the previous one. Before switching, SetPayment turns the receipt's start info back on; this
 * undoes the card panel's toggle, which hides that info. IsReturn is read only when a card or
 * combined panel is built, so it must be set before PayState changes.
 */
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    /// <summary>
    /// Interaction logic for UCPaymentContainer.xaml
    /// </summary>
    public partial class UCPaymentContainer : UserControl
    {
        /// <summary>
        /// Defaults to Undefined, which SetPayment maps to no panel; the callback does not run for
        /// this default until a different value is set.
        /// </summary>
        public static readonly DependencyProperty PayStateProperty =
            DependencyProperty.Register("PayState", typeof(PaymentStatus),
            typeof(UCPaymentContainer), new PropertyMetadata(PaymentStatus.Undefined, OnPayStateChanged));

        public UCPaymentContainer()
        {
            InitializeComponent();
        }

        public PaymentStatus PayState
        {
            get { return (PaymentStatus)GetValue(PayStateProperty); }
            set { SetValue(PayStateProperty, value); }
        }

        /// <summary>
        /// Changing IsReturn alone does not rebuild the current panel.
        /// </summary>
        public bool IsReturn { get; set; }

        /// <summary>
        /// WPF invokes this only when the value actually changes, so setting the same state again
        /// keeps the existing panel. Call SetPayment directly to force a rebuild.
        /// </summary>
        private static void OnPayStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newState = (PaymentStatus)e.NewValue;
            var payState = (UCPaymentContainer)d;
            
            payState.SetPayment(newState);
        }

        public void SetPayment(PaymentStatus state)
        {
            // Reads the DataContext at call time; if PayState changes before the DataContext is
            // set, the start-info reset is skipped.
            var model = DataContext as CashRegisterPaymentViewModel;

            if(model != null && model.ReceiptVM != null)
            {
                model.ReceiptVM.ShowReceiptStartInfo = true;
            }

            switch (state)
            {
                case PaymentStatus.PayedWithoutChange:
                    CurrentPayment.Content = new UCSimplePayment();
                    break;
                case PaymentStatus.PayedWithCard:
                    // The return flag reaches the card panel's action area through UCCardPayment's
                    // constructor.
                    CurrentPayment.Content = new UCCardPayment(IsReturn);
                    break;
                case PaymentStatus.PayedCombined:
                    // UCCombinedPayment's constructor ignores this flag and detects a return from
                    // its DataContext instead.
                    CurrentPayment.Content = new UCCombinedPayment(IsReturn);
                    break;
                case PaymentStatus.PayedPrepayment:
                    CurrentPayment.Content = new UCPrepayment();
                    break;
                case PaymentStatus.PayedWithCash:
                    CurrentPayment.Content = new UCCashPayment();
                    break;
                // States without a panel of their own, Undefined among them, leave CurrentPayment
                // empty.
                default:
                    CurrentPayment.Content = null;
                    break;
            }
        }
    }
}
