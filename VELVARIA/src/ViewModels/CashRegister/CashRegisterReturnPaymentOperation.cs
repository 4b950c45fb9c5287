/*
 * Return-payment variant of the payment operation. SelectPaymentCommand runs excise and rate
 * checks, switches to the parent receipt's payment method and locks the receipt against editing.
 * At payment time a final validation adds a return-receipt check whose AskForRRN flag is copied
 * onto the payment. Preparation then has the payment set up a terminal return against the parent
 * receipt, with a dialog callback that can supply an RRN.
 */
using System;
using System.Linq;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.Validation;

namespace VELVARIA.ViewModels.CashRegister
{
	public abstract class CashRegisterReturnPaymentOperation : CashRegisterPaymentOperation
	{
		/// <summary>
		/// While Undefined, SelectPayment skips the receipt rate check.
		/// </summary>
		private PaymentStatus _paymentStatus = PaymentStatus.Undefined;


		protected CashRegisterReturnPaymentOperation(ICashRegisterNavigator navigator, ReceiptState receiptState) :
			base(navigator, receiptState)
		{
			SelectPaymentCommand = new GenericCommand<PaymentStatus>(SelectPaymentEnabled, SelectPayment);
			Navigator = navigator;
			OrderState = receiptState;
			// Starts visible; SelectPayment hides it once a method is chosen.
			EditReceiptBtnVisible = true;
		}


        public GenericCommand<PaymentStatus> SelectPaymentCommand { get; }



        public ReceiptState OrderState { get; }
		public ICashRegisterNavigator Navigator { get; }


		public PaymentStatus ParentReceiptPayment
		{
			get { return _paymentStatus; }
			set { SetField(ref _paymentStatus, value, "ParentReceiptPayment"); }
		}

        protected virtual Predicate<PaymentStatus> SelectPaymentEnabled => _ => CanPay;

        private void SelectPayment(PaymentStatus paymentStatus) {
            // Receipts of subtype CheckGoods skip the excise stamp check; any other subtype stops
            // here if it fails.
            if (ReceiptVM.SubType != LANLARELCheckDocumentSubType.CheckGoods && !ReceiptVM.CheckPositionsOnExciseStamp())
                return;

            if (ParentReceiptPayment != PaymentStatus.Undefined &&
                !MainData.TryCheckReceiptRatesWithMsg(ReceiptVM.Model))
                return;
            
            // The method comes from ParentReceiptPayment, and the third argument is true here,
            // where the base Payment property passes false.
            var info = new PaymentInfo(ReceiptVM.Model, ParentReceiptPayment, true);
            
            SwitchToPayment(info);

            // Excise stamps of positions that need scanning become read-only, with add and delete
            // buttons hidden.
            ReceiptVM.Positions.Where(p => p.IsNeedToScanExciseStamp).ToList().ForEach(p =>
            {
                p.ExciseStamps.ToList().ForEach(e => {
                    e.IsReadonly = true;
                    e.IsDeleteBtnVisible = false;
                    e.IsAddBtnVisible = false;
                });
            });
            
            EditReceiptBtnVisible = false;
            ReceiptVM.ReceiptEditEnabled = false;
        }

        protected override bool PreparePayment(PaymentInfo payment) {
			var parentReceipt = ReceiptVM.ParentReceipt;
			
			// False keeps AttemptPayment from reaching ConfirmPayment.
			if (!payment.PrepareForTerminalReturn(parentReceipt.Model, AskForRRN)) return false;
			
			return true;
		}

        protected override bool Validate(PaymentInfo payment, bool finalValidation = true) {
			if (!base.Validate(payment)) return false;
			// The preview path stops here, so the return validator and its RRN flag apply only to
			// the real payment.
			if (!finalValidation) return true;
			
			var validator = new ReturnReceiptValidator(ReceiptVM, payment.Method);
			
			if (!validator.Validate()) return false;
			
			payment.AskForRRN = validator.AskForRRN;
			return true;
		}

		private string AskForRRN()
		{
			var windowService = ServiceLocator.Get<IWindowDialogService>();
			var viewModel = new ReceiptReturnEnterRRNViewModel();
			var result = windowService.ShowDialog(viewModel);
            // Any dialog result other than true gives an empty string.
            return result != true ? string.Empty : viewModel.RRN;
        }
        
        public override void UpdateOperation()
        {
            base.UpdateOperation();
            SelectPaymentCommand.RaiseCanExecuteChanged();
        }

    }
}
