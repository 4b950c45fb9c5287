/*
 * Drives the receipt start screen, where a payment order, discounts, part payment and finally the
 * payment method are chosen. A PaymentOrderState built from the register's payment settings offers
 * the payment order options. It is kept in step with State.PaymentOrder in UpdateOperation and
 * disposed with this view model. Choosing a method passes three checks before SwitchToPayment and
 * then locks the receipt for editing. Dialogs for discounts and part payment save the receipt and
 * refresh the navigator only when accepted.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.CashRegister;
using VELVARIA.ViewModels.Common;

namespace VELVARIA.ViewModels
{
    public class ReceiptStartViewModel : CashRegisterPaymentOperation
    {

        /// <summary>
        /// Owned here and disposed in Dispose after the base.
        /// </summary>
        private readonly PaymentOrderState orderState;

        /// <summary>
        /// A plain auto-property, so every change must raise its notification by hand, as
        /// SelectPayment does.
        /// </summary>
        public bool EditReceiptBtnVisible { get; set; } = true;

        public ReceiptStartViewModel(ICashRegisterNavigator navigator, ReceiptState receiptState) 
            : base(navigator, receiptState)
        {
            // A null at any step gives null payment orders, which are passed on to
            // PaymentOrderState as is.
            var paymentOrders = cashRegister?.ParsedSettings?.PaymentMode?.PaymentOrder;
            this.orderState = new PaymentOrderState(navigator, receiptState, paymentOrders);
            
            // Discounts are offered only in the Sales order and only when the receipt is eligible;
            // a null ReceiptVM counts as not eligible.
            GetDiscountCommand = new RelayCommand(o => State.PaymentOrder == PaymentOrder.Sales && (ReceiptVM?.EligibleForDiscount ?? false), GetDiscount);
            SelectPaymentCommand = new GenericCommand<PaymentStatus>(SelectPaymentEnabled, SelectPayment);
            // This command has no enablement check of its own.
            SelectPartPaymentCommand = new RelayCommand(SelectPartPayment);
        }

        public bool OptionsAvailable => !State.IsEmpty;
        /// <summary>
        /// True only when the order state offers two or more options.
        /// </summary>
        public bool MultipleOptions => orderState.OrderOptions.Count > 1;
        public PaymentOrderState OrderState => orderState;

        public PaymentOrder PaymentOrder => State.PaymentOrder;

        #region EditPayOptions Payment

        #region Commands

        public ICommand SelectPaymentCommand { get; }

        public ICommand SelectPartPaymentCommand { get; }
        #endregion

        #region Command Delegates

        private System.Predicate<PaymentStatus> SelectPaymentEnabled => o => CanPay;
        #endregion

        public ImageSource CashPaymentImage => State.PaymentMethod == PaymentStatus.PayedWithCash ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_cash_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_cash.png", System.UriKind.RelativeOrAbsolute));

        public ImageSource CardPaymentImage => State.PaymentMethod == PaymentStatus.PayedWithCard ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_card_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_card.png", System.UriKind.RelativeOrAbsolute));

        public ImageSource CombinePaymentImage => State.PaymentMethod == PaymentStatus.PayedCombined ? new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_combined_active.png", System.UriKind.RelativeOrAbsolute)) : new BitmapImage(new System.Uri("/VELVARIA;component/Images/method payment_combined.png", System.UriKind.RelativeOrAbsolute));

        private void SelectPartPayment()
        {
            var viewModel = new SelectPartPaymentViewModel(ReceiptVM);
            // The dialog closes with true only when the model took the sums (ApplyPartPayment).
            bool? result = ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, viewModel);
            if (result != true)
                return;

            // Saved only after an accepted dialog, so a cancelled part payment leaves the stored
            // receipt as it was.
            ReceiptVM.Save();
            navigator.Refresh();
        }

        private void SelectPayment(PaymentStatus status)
        {
            // A missing register or a failed initial sum check stops here before anything changes.
            if(cashRegister?.CheckInitialSum(ReceiptVM) != true)
                return;
            
            // Rates are checked only for a defined method, so Undefined skips this check.
            if (status != PaymentStatus.Undefined && !MainData.TryCheckReceiptRatesWithMsg(ReceiptVM.Model))
                return;

            // The chosen payment order must also pass validation; a failure leaves the screen
            // unchanged.
            if (!orderState.Validate())
                return;
            
            // The edit button is hidden once payment starts.
            EditReceiptBtnVisible = false;
            OnPropertyChanged(nameof(EditReceiptBtnVisible));
            ReceiptVM.RefreshExiceStampsLst();
            var paymentInfo = new PaymentInfo(ReceiptVM.Model, status, isNew: true);
            SwitchToPayment(paymentInfo);
            
            // Excise stamps of positions that need scanning become read-only and lose their add
            // and delete buttons once payment starts.
            var discountedPositions = ReceiptVM.Positions.Where(p => p.IsNeedToScanExciseStamp).ToList();
            discountedPositions.ForEach(p => p.ExciseStamps.ToList().ForEach(e =>
            {
                e.IsReadonly = true;
                e.IsDeleteBtnVisible = false;
                e.IsAddBtnVisible = false;
            })); 
            
            OnPropertyChanged(nameof(CashPaymentImage));
            OnPropertyChanged(nameof(CardPaymentImage));
            OnPropertyChanged(nameof(CombinePaymentImage));
        }

        #endregion

        #region Discounts

        public ICommand GetDiscountCommand { get; }

        private void GetDiscount()
        {
            // A failed excise stamp check stops before the dialog opens.
            if(!ReceiptVM.CheckPositionsOnExciseStamp())
                return;
            
            var discountViewModel = new ReceiptDiscountViewModel(ReceiptVM);
            bool? result = ServiceLocator.Get<IWindowDialogService>().ShowDialog("Знижка", discountViewModel);
            // Only false counts as a cancel; a null dialog result still saves and refreshes.
            if (result == false)
                return;
            
            ReceiptVM.Save();

            // After a discount, excise stamps are locked the same way as when payment starts.
            var discountedPositions = ReceiptVM.Positions.Where(p => p.IsNeedToScanExciseStamp).ToList();
            discountedPositions.ForEach(p => p.ExciseStamps.ToList().ForEach(e =>
            {
                e.IsReadonly = true;
                e.IsDeleteBtnVisible = false;
                e.IsAddBtnVisible = false;
            })); 
            
            
            navigator.Refresh();
        }

        #endregion

        public override void UpdateOperation()
        {
            base.UpdateOperation();
            // A payment order changed elsewhere is pushed into the order state; otherwise the
            // current option is only refreshed.
            if (State.PaymentOrder != orderState.SelectedOption.Option)
                orderState.SetPaymentOrder(State.PaymentOrder);
            else
                orderState.Update();

            OnPropertyChanged(nameof(OptionsAvailable));
            OnPropertyChanged(nameof(PaymentOrder));
        }

        public override void Dispose()
        {
            base.Dispose();
            this.orderState.Dispose();
        }
    }
}
