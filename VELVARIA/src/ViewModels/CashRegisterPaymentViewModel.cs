/*
 * Drives the payment screen: it lets the cashier pick cash, card or combined payment for the
 * current receipt and then fiscalize it, with most of the work done by the
 * CashRegisterPaymentOperation base. Picking a method builds a fresh PaymentInfo from the receipt
 * model and hands it to SwitchToPayment. Card terminal data from the receipt's last card payment
 * is copied onto that new info, so switching methods does not drop an approved transaction. The
 * fiscalize command either sends an already paid receipt straight to fiscalization or first
 * attempts the payment. UpdateOperation is where the method images, header title and command
 * enablement are refreshed after the shared State changes.
 */
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.ViewModels.CashRegister;

namespace VELVARIA.ViewModels
{
    public class CashRegisterPaymentViewModel : CashRegisterPaymentOperation
    {
        /// <summary>
        /// Holds the last card payment seen on the receipt and is never cleared, so a later method
        /// switch still copies its terminal fields even if ReceiptVM.Payment no longer has a card
        /// model.
        /// </summary>
        private ReceiptPay payCardModel;
        
        public CashRegisterPaymentViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) 
            : base(navigator, receiptState)
        {
            // The command is enabled while fiscalization is allowed, while a terminal payment
            // awaits confirmation, or once the receipt is already paid.
            FiscalizeReceiptCommand = new AsyncRelayCommand(FiscalizedEnabled, FiscalizeReceipt);
            SelectPaymentCommand = new GenericCommand<PaymentStatus>(SelectPaymentEnabled, SelectPayment);
            OnPropertyChanged(nameof(CashPaymentImage));
            OnPropertyChanged(nameof(CardPaymentImage));
            OnPropertyChanged(nameof(CombinePaymentImage));
        }

        public string TitleButtonPayByCard => "Оплата безготівкова";
        public string TitleButtonPayByCash => "Оплата готівкою";

        public string HeaderTitle
        {
            get
            {
                // Statuses not listed here give an empty title; UpdateOperation raises the change
                // whenever the operation moves on.
                return CurrentPaymentOperation switch
                {
                    PaymentStatus.PayedCombined => "ОПЛАТА ГОТІВКОВА/БЕЗГОТІВКОВА",
                    PaymentStatus.PayedWithCard => "ОПЛАТА БЕЗГОТІВКОВА",
                    PaymentStatus.PayedWithCash => "ОПЛАТА ГОТІВКОЮ",
                    PaymentStatus.PayedWithoutChange => "ОПЛАТА БЕЗ РЕШТИ",
                    PaymentStatus.PayedPrepayment => "ІНТЕРНЕТ-ПРОДАЖ",
                    _ => string.Empty
                };
            }
        }

        #region SelectPayment Payment
        /// <summary>
        /// Each read builds a new BitmapImage and shows the active variant only for the matching
        /// method; for example, PayedCombined makes this image and the card image inactive and the
        /// combined image active.
        /// </summary>
        public ImageSource CashPaymentImage => State.PaymentMethod == PaymentStatus.PayedWithCash ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_cash_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_cash.png", System.UriKind.RelativeOrAbsolute));

        public ImageSource CardPaymentImage => State.PaymentMethod == PaymentStatus.PayedWithCard ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_card_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_card.png", System.UriKind.RelativeOrAbsolute));

        public ImageSource CombinePaymentImage => State.PaymentMethod == PaymentStatus.PayedCombined ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_combined_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_combined.png", System.UriKind.RelativeOrAbsolute));
        #endregion
        #region Commands

        public RelayCommand SelectPaymentCommand { get; }
        #endregion

        #region Command Delegates
        /// <summary>
        /// Every status is enabled or disabled together, following the base CanPay flag.
        /// </summary>
        private System.Predicate<PaymentStatus> SelectPaymentEnabled => s => CanPay;
        #endregion

        private void SelectPayment(PaymentStatus status)
        {
            // A null Payment or card model leaves the cached payCardModel unchanged rather than
            // clearing it.
            var receiptPay = ReceiptVM.Payment?.PaymentCartModel;
            if (receiptPay != null)
                payCardModel = receiptPay;
            // isNew: true means the payment is rebuilt from the receipt model for the chosen
            // status instead of reusing the previous one.
            var paymentInfo = new PaymentInfo(ReceiptVM.Model, status, isNew: true);
            if (payCardModel != null)
            {
                // Only the first card-form payment receives the terminal data; other payments in a
                // combined split keep their own values.
                var model = paymentInfo.Payments?.Where(x => x.PaymentFormID == PaymentType.Card)
                    .FirstOrDefault();
                if (model != null)
                {
                    model.AcquireName = payCardModel.AcquireName; 
                    model.ApprovalCode = payCardModel.ApprovalCode; 
                    model.TerminalID = payCardModel.TerminalID; 
                    model.IssuerName = payCardModel.IssuerName; 
                    model.PAN = payCardModel.PAN; 
                    model.RRN = payCardModel.RRN; 
                    model.InvoiceNumber = payCardModel.InvoiceNumber;
                    model.SignVerif = payCardModel.SignVerif;
                    // The date is copied only when it is set and later than DateTime.MinValue, so
                    // an unset terminal date does not overwrite the new model's date.
                    if (payCardModel.TransactionDate != null && payCardModel.TransactionDate > DateTime.MinValue) 
                        model.TransactionDate = payCardModel.TransactionDate;
                }

            }
            // The images are raised again after switching because State.PaymentMethod may now
            // point to another method.
            SwitchToPayment(paymentInfo);
            OnPropertyChanged(nameof(CashPaymentImage));
            OnPropertyChanged(nameof(CardPaymentImage));
            OnPropertyChanged(nameof(CombinePaymentImage));
        }

        #region FiscalizeReceipt
        public AsyncRelayCommand FiscalizeReceiptCommand { get; }

        /// <summary>
        /// A card or combined payment confirmed by the terminal waits in ConfirmTerminalPayment
        /// until the cashier fiscalizes it; back from the preview it waits in BeforePay, already paid.
        /// </summary>
        private Predicate<object> FiscalizedEnabled => o => State.CanFiscalize || State.Operation == CashRegisterState.ConfirmTerminalPayment || ReceiptVM?.Payed == true;

        /// <summary>
        /// A paid receipt skips AttemptPayment, so the terminal is not charged a second time when
        /// coming back from the preview.
        /// </summary>
        private async Task FiscalizeReceipt()
        {
            if (ReceiptVM.Payed)
                SetReceiptToFiscalization();
            else
                await AttemptPayment(Payment);
        }

        #endregion

        /// <summary>
        /// The base update runs first so that the images, title and both commands reflect the new
        /// State before they are re-queried.
        /// </summary>
        public override void UpdateOperation()
        {
           base.UpdateOperation();
           OnPropertyChanged(nameof(CashPaymentImage));
           OnPropertyChanged(nameof(CardPaymentImage));
           OnPropertyChanged(nameof(CombinePaymentImage));
           OnPropertyChanged(nameof(HeaderTitle));
           FiscalizeReceiptCommand.RaiseCanExecuteChanged();
           SelectPaymentCommand.RaiseCanExecuteChanged();
           // RaiseCanExecuteChanged covers the two commands owned here, and
           // InvalidateRequerySuggested makes WPF re-query any other bound commands.
           CommandManager.InvalidateRequerySuggested();
           
           // Prepayment percents are prepared only for the partial part-payment order.
           if (State.PaymentOrder == PaymentOrder.PartPayPartial)
               PaymentVM.PreparePrepaymentPercents();
        }
    }
}
