/*
 * Shows the outcome of a payment by switching between a success panel and an error panel, driven
 * by the bindable Result. Absent hides both panels, Success shows only the success panel, and
 * Error shows only the error panel. The change callback does not run for the default Absent, so
 * the panels keep their markup visibility until Result first changes.
 */
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    public partial class UCPaymentResult : UserControl
    {
        public static readonly DependencyProperty ResultProperty =
               DependencyProperty.Register("Result", typeof(VisualPaymentResult),
               typeof(UCPaymentResult), new PropertyMetadata(VisualPaymentResult.Absent, OnResultChanged));

        public UCPaymentResult()
        {
            InitializeComponent();
        }

        public VisualPaymentResult Result
        {
            get { return (VisualPaymentResult)GetValue(ResultProperty); }
            set { SetValue(ResultProperty, value); }
        }

        private static void OnResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VisualPaymentResult psRes = (VisualPaymentResult)e.NewValue;
            UCPaymentResult ctrl = (UCPaymentResult)d;

            // Every handled case sets both panels, so no earlier state lingers. For example, going
            // from Success to Error collapses the success panel and shows the error panel. A value
            // outside these three cases leaves both panels as they were.
            switch (psRes)
            {
                case VisualPaymentResult.Absent:
                    ctrl.SuccessPanel.Visibility = Visibility.Collapsed;
                    ctrl.ErrorPanel.Visibility = Visibility.Collapsed;
                    break;
                case VisualPaymentResult.Success:
                    ctrl.SuccessPanel.Visibility = Visibility.Visible;
                    ctrl.ErrorPanel.Visibility = Visibility.Collapsed;
                    break;
                case VisualPaymentResult.Error:
                    ctrl.SuccessPanel.Visibility = Visibility.Collapsed;
                    ctrl.ErrorPanel.Visibility = Visibility.Visible;
                    break;
            }
        }
    }
}
