/*
 * Keeps the payment-order choice for a cash register receipt, together with the sub-view model
 * that edits that order. The constructor picks the option matching the navigator state's current
 * order and builds its view. Choosing an option in the UI replaces the receipt when Afterpayment
 * is entered or left, and otherwise asks the state to change the order. SetPaymentOrder then
 * applies a change: it resets any prepayment, swaps the option, rebuilds the view and saves the
 * order on the receipt. Each newly built view disposes the previous one through
 * CurrentPaymentOrder.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.ViewModels.CashRegister.StartPaymentOrders;
using VELVARIA.ViewModels.UtilityViewModels.Options;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VELVARIA.ViewModels.CashRegister
{
    public class PaymentOrderState : ViewModelBase, IDisposable
    {
        public PaymentOrderState(ICashRegisterNavigator navigator, ReceiptState receiptState, IEnumerable<PaymentOrder> allowedOrders)
        {
            this.navigator = navigator;
            this.receiptState = receiptState;
            OrderOptions = PaymentOrderOption.GetOptions(allowedOrders, State.PaymentOrder);
            // First throws if GetOptions returns no option for the state's current order.
            selectedOption = OrderOptions.First(o => o.Option == State.PaymentOrder);
            SetCurrentView(selectedOption.Option);
            Navigator = navigator;
        }

        public ICashRegisterNavigator Navigator { get; }

        public ObservableCollection<PaymentOrderOption> OrderOptions { get; }

        private PaymentOrderOption selectedOption;
        /// <summary>
        /// Bound selection from the UI. The setter never writes selectedOption; that field changes
        /// only in the constructor and in SetPaymentOrder.
        /// </summary>
        public PaymentOrderOption SelectedOption
        {
            get => selectedOption;
            set
            {
                if(!ReferenceEquals(selectedOption, value))
                {
                    PaymentOrder order = value.Option;
                    // Entering or leaving Afterpayment needs a fresh sales receipt for the new
                    // order, as in Sales to Afterpayment or Afterpayment to Prepayment. Sales to
                    // Prepayment only asks the state to change the order.
                    if (order == PaymentOrder.Afterpayment || selectedOption.Option == PaymentOrder.Afterpayment)
                    {
                        if (!receiptState.CreateReceipt(CashRegisterDocType.Sales, order))
                        {
                            // When the receipt cannot be replaced, raising the change makes the
                            // bound control read back the unchanged selection.
                            OnPropertyChanged(nameof(SelectedOption));
                            return;
                        }
                    }

                    else
                    {
                        State.ChangePaymentOrder(order);
                    }
                    
                }
            }
        }
        
        private CashRegisterOperation currentPaymentOrder;
        public CashRegisterOperation CurrentPaymentOrder
        {
            get => currentPaymentOrder;
            set
            {
                if (!ReferenceEquals(currentPaymentOrder, value))
                {
                    // Replacing the operation disposes the previous one; the new one is disposed
                    // in turn by the next replacement or by Dispose.
                    currentPaymentOrder?.Dispose();
                    currentPaymentOrder = value;
                    OnPropertyChanged(nameof(CurrentPaymentOrder));
                }
            }
        }

        private readonly ICashRegisterNavigator navigator;
        private readonly ReceiptState receiptState;

        private ReceiptViewModel ReceiptVM => receiptState.Receipt;

        private ICashRegisterState State => navigator.State;

        public void SetPaymentOrder(PaymentOrder value)
        {
            // Resets the prepayment on the current receipt before the switch, so the new view
            // starts from the reset receipt.
            BeforeChangeOrder(selectedOption.Option);
            // Writes the field directly, bypassing the setter, so no receipt is created and no
            // state change is requested here; First throws if the value has no option.
            selectedOption = OrderOptions.First(o => o.Option == value);
            OnPropertyChanged(nameof(SelectedOption));
            SelectedOption.Refresh();
            SetCurrentView(selectedOption.Option);
            // Stores the chosen order on the receipt model and saves it; when there is no receipt,
            // nothing is saved.
            SaveOrder(value);
        }
        
        private void SetCurrentView(PaymentOrder paymentOrder)
        {
            switch (paymentOrder)
            {
                case PaymentOrder.Sales: CurrentPaymentOrder = new SalesPaymentOrderViewModel(navigator, receiptState); return;
                case PaymentOrder.Prepayment: CurrentPaymentOrder = new PrepaymentOrderViewModel(navigator, receiptState); return;
                case PaymentOrder.Afterpayment: CurrentPaymentOrder = new AfterPaymentOrderViewModel(navigator, receiptState); return;
                case PaymentOrder.InternetPayment: CurrentPaymentOrder = new InternetPaymentOrderViewModel(navigator, receiptState); return;
                // Any other PaymentOrder value has no view and throws.
                default: throw new InvalidOperationException();
            }
        }

        private void BeforeChangeOrder(PaymentOrder order)
        {
            ReceiptVM?.ResetPrepayment();
        }

        /// <summary>
        /// Save current payment order
        /// </summary>
        private void SaveOrder(PaymentOrder order)
        {
            if (ReceiptVM != null)
            {
                ReceiptVM.Model.PaymentOrder = order;
                ReceiptVM.Save();
            }
        }

        /// <summary>
        /// Validation, and Update below, delegate to whichever order view is current at the time.
        /// </summary>
        public bool Validate()
        {
            return CurrentPaymentOrder.Validate();
        }

        public void Update()
        {
            CurrentPaymentOrder.UpdateOperation();
        }

        public void Dispose()
        {
            CurrentPaymentOrder.Dispose();
        }
    }
}
