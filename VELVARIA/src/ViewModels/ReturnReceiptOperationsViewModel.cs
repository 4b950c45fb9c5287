/*
 * Presents the payment step of a return receipt, choosing the heading, payment label and icon from
 * payment statuses. It fiscalises the return directly, or after attempting payment through the
 * base operation class. UpdateOperation must run when the state changes so the command and heading
 * refresh.
 */
using VELVARIA.Core.Models;
using VELVARIA.Helpers.Commands;
using VELVARIA.ViewModels.CashRegister;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VELVARIA.ViewModels
{
    public class ReturnReceiptOperationsViewModel : CashRegisterReturnPaymentOperation
    {
        public ReturnReceiptOperationsViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState)
            : base(navigator, receiptState)
        {
            // cashRegister is a base-class member filled from the shared helper's current
            // register; the command is enabled only while State.CanFiscalize holds.
            cashRegister = MainHelpers.MainHelper.Instance.CurrentCashRegister;
            FiscaliseReceiptCommand = new AsyncRelayCommand(o => State.CanFiscalize, FiscaliseReceipt);
        }

        /// <summary>
        /// Follows State.PaymentMethod of the return in progress; any status other than cash, card
        /// or combined yields the plain return heading.
        /// </summary>
        public string HeaderTitle
        {
            get
            {
                switch (State.PaymentMethod)
                {
                    case PaymentStatus.PayedWithCash:
                        return "ПОВЕРНЕННЯ ГОТІВКОВЕ";
                    case PaymentStatus.PayedWithCard:
                        return "ПОВЕРНЕННЯ БЕЗГОТІВКОВЕ";
                    case PaymentStatus.PayedCombined:
                        return "ПОВЕРНЕННЯ ГОТІВКОВЕ/БЕЗГОТІВКОВЕ";
                    default:
                        return "ПОВЕРНЕННЯ";
                }
            }
        }

        public AsyncRelayCommand FiscaliseReceiptCommand { get; }

        /// <summary>
        /// Reads ReceiptVM.ParentReceipt's payment status rather than State; other statuses give
        /// null.
        /// </summary>
        public string PaymentName
        {
            get
            {
                switch (ReceiptVM.ParentReceipt.PaymentStatus)
                {
                    case PaymentStatus.PayedWithCash:
                        return "Готівкова";
                    case PaymentStatus.PayedCombined:
                        return "Готівкова/\nБезготівкова";
                    case PaymentStatus.PayedWithCard:
                        return "Безготівкова";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Uses the same status mapping as PaymentName, creates a new BitmapImage from a pack
        /// resource path on every read, and returns null for unmatched statuses.
        /// </summary>
        public ImageSource PaymentImage
        {
            get
            {
                switch (ReceiptVM.ParentReceipt.PaymentStatus)
                {
                    case PaymentStatus.PayedWithCash:
                        return new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_cash_active.png", System.UriKind.RelativeOrAbsolute));
                    case PaymentStatus.PayedCombined:
                        return new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_combined_active.png", System.UriKind.RelativeOrAbsolute));
                    case PaymentStatus.PayedWithCard:
                        return new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_card_active.png", System.UriKind.RelativeOrAbsolute));
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// An unpaid receipt instead awaits AttemptPayment with the current Payment.
        /// </summary>
        private async Task FiscaliseReceipt()
        {
            // якщо чек уже оплачений, то просто провести його на ФС
            if (ReceiptVM.Payed)
            {
                SetReceiptToFiscalization();
            }
            else
            {
                await AttemptPayment(Payment);
            }
        }

        /// <summary>
        /// Once the base class has refreshed the operation, the command re-queries
        /// State.CanFiscalize and the heading is re-read, because neither updates on its own.
        /// </summary>
        public override void UpdateOperation()
        {
            base.UpdateOperation();

            FiscaliseReceiptCommand.RaiseCanExecuteChanged();

            OnPropertyChanged(nameof(HeaderTitle));
        }
    }
}
