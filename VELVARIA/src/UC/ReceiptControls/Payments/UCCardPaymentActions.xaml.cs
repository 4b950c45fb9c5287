/*
 * Holds the card-payment action area's bindable state: the payment result, the texts for the pay
 * and retry buttons, and the pay command. IsReturn is a plain property rather than a dependency
 * property. Its setter is the only code here that writes PayButtonErrorText, choosing the retry
 * wording for a return or a sale.
 */
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    public partial class UCCardPaymentActions : UserControl
    {
        /// <summary>
        /// Defaults to Absent, so the result area starts with no outcome shown.
        /// </summary>
        public static readonly DependencyProperty ResultProperty =
               DependencyProperty.Register("Result", typeof(VisualPaymentResult),
               typeof(UCCardPaymentActions), new PropertyMetadata(VisualPaymentResult.Absent));

        public static readonly DependencyProperty PayButtonTextProperty =
            DependencyProperty.Register("PayButtonText", typeof(string),
            typeof(UCCardPaymentActions), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Stays empty until IsReturn is assigned, with either true or false.
        /// </summary>
        public static readonly DependencyProperty PayButtonErrorTextProperty =
            DependencyProperty.Register("PayButtonErrorText", typeof(string),
            typeof(UCCardPaymentActions), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty PayCommandProperty =
            DependencyProperty.Register("PayCommand", typeof(ICommand),
                typeof(UCCardPaymentActions), new PropertyMetadata(null, OnCommandChanged));

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public UCCardPaymentActions()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Backing field for IsReturn; it is not a dependency property, so it cannot be the target
        /// of a binding.
        /// </summary>
        private bool isReturn;
        public bool IsReturn
        {
            get { return isReturn; }
            set
            {
                isReturn = value;
                // Writes through SetValue as a local value, which replaces a one-way binding on
                // PayButtonErrorText if one was set.
                PayButtonErrorText = isReturn ? "Повторити безготівкове повернення" : "Повторити безготівкову оплату";
            }
        }

        /// <summary>
        /// WPF bindings and XAML set dependency properties through SetValue directly, bypassing
        /// these wrappers, so logic added to a setter would not run for bound values.
        /// </summary>
        public VisualPaymentResult Result
        {
            get { return (VisualPaymentResult)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }
        public string PayButtonText
        {
            get { return (string)GetValue(PayButtonTextProperty); }
            set { SetValue(PayButtonTextProperty, value); }
        }
        public string PayButtonErrorText
        {
            get { return (string)GetValue(PayButtonErrorTextProperty); }
            set { SetValue(PayButtonErrorTextProperty, value); }
        }
        public ICommand PayCommand
        {
            get { return (ICommand)GetValue(PayCommandProperty); }
            set { SetValue(PayCommandProperty, value); }
        }
    }
}
