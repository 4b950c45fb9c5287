/*
 * Shows the combined cash-and-card panel and adapts it on Loaded when the receipt is a return. For
 * a return it collapses the rows for received cash, the border and the remainder. If the parent
 * receipt was paid combined and no split has been entered yet, it copies the parent's card and
 * cash sums into the current payment.
 */
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.CashRegister;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls.Payments
{
    public partial class UCCombinedPayment : UserControl
    {
        public UCCombinedPayment()
        {
            InitializeComponent();
            Loaded += UCCombinedPayment_Loaded;
        }

        /// <summary>
        /// The flag is not stored; return mode is detected from the DataContext when the control
        /// loads.
        /// </summary>
        public UCCombinedPayment(bool isReturn) : this()
        {

        }

        private void UCCombinedPayment_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as CashRegisterOperation;

            if (vm != null && vm.ReceiptVM.SubType == LANLARELCheckDocumentSubType.CheckReturn)
            {
                // A height of zero hides the three grid rows without removing them from the layout
                // tree.
                GettingCash.Height = BorderRow.Height = RemainderRow.Height = new GridLength(0);

                if(vm.ReceiptVM.Payment != null && vm.ReceiptVM.ParentReceipt.PaymentStatus == PaymentStatus.PayedCombined)
                {
                    // For operation types other than CashRegisterPaymentOperation, the cast gives
                    // null and no sums are copied.
                    var paymentOperation = vm as CashRegisterPaymentOperation;

                    // Copies only while both sums are zero, so a split already entered survives a
                    // repeated Loaded. For example, a parent payment of card 300 and cash 200
                    // turns a 0/0 split into 300/200.
                    if (paymentOperation != null && paymentOperation.PaymentVM.CashSum == decimal.Zero && paymentOperation.PaymentVM.CardSum == decimal.Zero)
                    {
                        paymentOperation.PaymentVM.CardSum = vm.ReceiptVM.ParentReceipt.Payment.CardSum;
                        paymentOperation.PaymentVM.CashSum = vm.ReceiptVM.ParentReceipt.Payment.CashSum;
                    }
                }
            }
        }
    }
}
