/*
 * Shows the card-payment panel and lets the cashier expand or collapse its payment details. The
 * toggle button's handler switches the details panel and the button caption together. When the
 * DataContext is a CashRegisterPaymentViewModel with a receipt, the handler also flips that
 * receipt's ShowReceiptStartInfo, so the receipt's start info and the payment details take turns
 * on screen.
 */
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    public partial class UCCardPayment : UserControl
    {
        public UCCardPayment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so that InitializeComponent has created the
        /// named PaymentActions element before its IsReturn is set.
        /// </summary>
        public UCCardPayment(bool isReturn)
            : this()
        {
            PaymentActions.IsReturn = isReturn;
        }

        private void ShowPaymentInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Model stays null when the DataContext is some other type; only the visuals toggle
            // then.
            CashRegisterPaymentViewModel Model = null;

            if (DataContext is CashRegisterPaymentViewModel)
            {
                Model = (CashRegisterPaymentViewModel)DataContext;
            }

            if (PaymentInfoPanel.Visibility == Visibility.Collapsed)
            {
                ShowPaymentInfo.Content = "Згорнути дані про оплату";
                PaymentInfoPanel.Visibility = Visibility.Visible;

                if (Model?.ReceiptVM != null)
                    Model.ReceiptVM.ShowReceiptStartInfo = false;
            }
            else
            {
                ShowPaymentInfo.Content = "Відкрити дані про оплату";
                PaymentInfoPanel.Visibility = Visibility.Collapsed;

                if (Model?.ReceiptVM != null)
                    Model.ReceiptVM.ShowReceiptStartInfo = true;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var dataContext = this.DataContext;
        }
    }
}
