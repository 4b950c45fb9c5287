/*
 * Base for the cash register payment screens. AttemptPayment turns the receipt and the state's
 * payment method into a PaymentInfo, then runs validation, a preparation hook and confirmation
 * through the payment facade. It then moves the shared state to AfterPay or PaymentError,
 * depending on whether the receipt ended up paid. Derived classes override only Validate and
 * PreparePayment. Button and enabled flags are computed from State on each read, so
 * UpdateOperation must raise their notifications after every state change.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Facades;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.ViewModels.ReceiptViewModels;

namespace VELVARIA.ViewModels.CashRegister
{
    public abstract class CashRegisterPaymentOperation : CashRegisterOperation
    {
	    /// <summary>
	    /// Written directly by UpdateVisualPaymentResult without notification; UpdateOperation
	    /// raises PaymentResult right after.
	    /// </summary>
	    protected VisualPaymentResult paymentResult;
		protected IPaymentFacade paymentFacade;

        private bool isHandCardPayment;
		private bool enabledFields = true;

		public CashRegisterPaymentOperation(ICashRegisterNavigator navigator, ReceiptState receiptState) : base(navigator, receiptState)
		{
			paymentFacade = ServiceLocator.Get<IPaymentFacade>();
            
            EnterPaymentDetailsCommand = new RelayCommand(EnterPaymentDetails);
            PreviewReceiptCommand = new RelayCommand(PreviewReceipt);
            DefferedPayCommand = new AsyncRelayCommand(DefferedPayEnabled, DefferedPay);
        }
        
        
        /// <summary>
        /// Built anew on every read from the current receipt model and the state's method, so each
        /// command works with the values it sees when it runs.
        /// </summary>
        protected PaymentInfo Payment => new PaymentInfo(ReceiptVM.Model, CurrentPaymentOperation, false);

        public ReceiptEditPaymentViewModel? PaymentVM => ReceiptVM?.Payment;

        /// <summary>
        /// Reads false once the fields are switched off or whenever the state no longer allows
        /// paying; the setter stores only the first of these.
        /// </summary>
        public bool EnabledFields
		{
			get { return enabledFields && CanPay; }
			set { SetField(ref enabledFields, value, "EnabledFields"); }
		}

        public bool EditReceiptBtnVisible { get; set; }

		public PaymentStatus CurrentPaymentOperation => State.PaymentMethod;

		public bool CanPay => State.CanPay;

		public VisualPaymentResult PaymentResult
		{
			get { return paymentResult; }
			set { SetField(ref paymentResult, value, "PaymentResult"); }
		}

		/// <summary>
		/// All three payment buttons are hidden for a Sales payment order; otherwise only the
		/// button of the method already chosen hides, and for cash PayedWithoutChange counts as
		/// chosen too.
		/// </summary>
		public bool CashBtnVisible => CurrentPaymentOperation != PaymentStatus.PayedWithCash &&
									  CurrentPaymentOperation != PaymentStatus.PayedWithoutChange &&
									  State.PaymentOrder != PaymentOrder.Sales;

		public bool CardBtnVisible => CurrentPaymentOperation != PaymentStatus.PayedWithCard &&
									  State.PaymentOrder != PaymentOrder.Sales;

		public bool CombinedBtnVisible => CurrentPaymentOperation != PaymentStatus.PayedCombined &&
										  State.PaymentOrder != PaymentOrder.Sales;

		public ICommand EnterPaymentDetailsCommand { get; }
		private void EnterPaymentDetails() => State.ChangeOperation(CashRegisterState.BeforePay);

		public ICommand PreviewReceiptCommand { get; }
		private void PreviewReceipt()
		{
			// A preview uses the non-final validation, so checks kept for the real payment are
			// skipped.
			if (Validate(Payment, finalValidation: false) == false) return;
			State.ChangeOperation(CashRegisterState.PreviewReceipt);
		}

		public AsyncRelayCommand DefferedPayCommand { get; }
		private Predicate<object?> DefferedPayEnabled =>  _ => CanPay;
		
		/// <summary>
		/// The fields are locked after every attempt, including one stopped by validation or
		/// preparation.
		/// </summary>
		private async Task DefferedPay()
		{
			await AttemptPayment(Payment);
			OnPropertyChanged("CanPay");
			EnabledFields = false;
		}

		public bool IsHandCardPayment
		{
			get
			{
				return isHandCardPayment;
			}
			set
			{
                if (SetField(ref isHandCardPayment, value, "IsHandCardPayment"))
                {
                    // The payment runs through DefferedPayCommand on the calling (UI) thread, and
                    // the command logs its errors.
                    if (value) DefferedPayCommand.Execute(null);
                }
			}
		}

        
		protected bool CanPayWithTerminal(PaymentInfo payment) {
			return paymentFacade.CanPayWithTermnial && payment.ForTerminal;
		}

        protected void ConfirmPayment(PaymentInfo payment) {
			
			// An Undefined method throws before the facade is called, so nothing is confirmed.
			if (payment.Method == PaymentStatus.Undefined)
				throw new ArgumentException("Невалідний спосіб оплати", nameof(payment.Method));

			paymentFacade.ConfirmPayment(ReceiptVM, payment.Method);

			ProcessPaymentResult(payment);
		}


		protected bool SwitchToPayment(PaymentInfo payment)
		{
			// The facade and the receipt's payment info are updated before the state switches
			// method; the result is true in every case.
			InitPayment(payment);

            State.ChangePaymentMethod(payment.Method);
            
			return true;
		}

        protected async Task AttemptPayment(PaymentInfo payment)
        {
            // A false result from either step ends the attempt with no state change.
            if (!Validate(payment)) return;

            if (!PreparePayment(payment)) return;

            ConfirmPayment(payment);
        }

        protected virtual bool Validate(PaymentInfo payment, bool finalValidation = true)
        {
            return paymentFacade.ValidatePayment(payment);
        }
        
        protected virtual bool PreparePayment(PaymentInfo payment)
		{
			// The default hook lets every payment through; an override returns false to stop
			// before confirmation.
			return true;
		}

		protected void UpdateVisualPaymentResult()
		{
			// Reset first, so a zero card sum or any other state shows no mark. Example: CardSum 0
			// in PaymentError stays Absent, while a missing payment view model is not treated as
			// zero and reaches the switch.
			paymentResult = VisualPaymentResult.Absent;
			if (PaymentVM?.CardSum == 0) return;

			switch (State.Operation)
			{
                // A card payment that went through leaves AfterPay for ConfirmTerminalPayment at
                // once, so both show the success mark.
                case CashRegisterState.AfterPay:
                case CashRegisterState.ConfirmTerminalPayment:
					paymentResult = VisualPaymentResult.Success;
					break;
                case CashRegisterState.PaymentError:
					paymentResult = VisualPaymentResult.Error;
					break;
			}
		}

        protected void SetReceiptToFiscalization()
		{
			navigator.State.ChangeOperation(CashRegisterState.WaitAnswerFromGov);
		}

		
		private void ProcessPaymentResult(PaymentInfo paymentInfo)
		{
			var paymentKind = paymentInfo.Method;
			// Success is read from the receipt after the facade call, not from a return value.
			var operation = ReceiptVM.Payed ? CashRegisterState.AfterPay : CashRegisterState.PaymentError;

            State.ChangeOperation(operation, paymentKind);
		}

		private void InitPayment(PaymentInfo info)
		{
			paymentFacade.SetPayment(ReceiptVM, info);
			ReceiptVM.UpdatePaymentInfo();
		}

		public override void UpdateOperation()
		{
			base.UpdateOperation();
			OnPropertyChanged(nameof(CashBtnVisible));
			OnPropertyChanged(nameof(CardBtnVisible));
			OnPropertyChanged(nameof(CombinedBtnVisible));
			OnPropertyChanged(nameof(CanPay));
			OnPropertyChanged(nameof(CurrentPaymentOperation));

			// Recomputed before its notification so bindings read the new mark; the deferred pay
			// command then re-queries CanPay.
			UpdateVisualPaymentResult();
			OnPropertyChanged(nameof(PaymentResult));

			DefferedPayCommand.RaiseCanExecuteChanged();
		}
    }	
}
