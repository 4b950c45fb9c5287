/*
 * State covering payment of a receipt. BeforePay and PaymentError replace it with a fresh
 * PaymentState, WaitAnswerFromGov moves to FiscalizingState, ConfirmTerminalPayment to
 * MissingTransactionState, and PreviewReceipt to PreviewReceiptState. AfterPay depends on the
 * method: card or combined payments stay in PaymentState at ConfirmTerminalPayment, and the others
 * go straight to fiscalizing. BeforePay, PaymentError and AfterPay throw NotSupportedException
 * when the current operation is already AfterPay.
 */
using System.Collections.Generic;

namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    public class PaymentState : BaseCashRegisterState
    {
        public PaymentState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override bool CanChangeDocument => true;

        /// <summary>
        /// Paying is offered only while the receipt is not yet marked as paid.
        /// </summary>
        public override bool CanPay => !context.ReceiptState.Payed;

        /// <summary>
        /// Fiscalizing is allowed right after payment, or at any stage when the method needs no
        /// terminal confirmation.
        /// </summary>
        public override bool CanFiscalize =>
            Operation == CashRegisterState.AfterPay || !IsTwoStepPayment;

        public override bool CanCancel => true;

        public override void ChangeOperation(CashRegisterState state)
        {
            base.ChangeOperation(state);
            var nextState = new RROState(state, compositeState.DocType, compositeState.Method, PaymentOrder);
            switch (state)
            {
                case CashRegisterState.BeforePay:
                case CashRegisterState.AfterPay:
                case CashRegisterState.PaymentError:
                case CashRegisterState.WaitAnswerFromGov:

                    SwitchPayment(nextState);
                    break;
                case CashRegisterState.ConfirmTerminalPayment:
                    context.State = new MissingTransactionState(context, nextState);
                    break;
                case CashRegisterState.PreviewReceipt:
                    context.State = new PreviewReceiptState(context, nextState);
                    break;
            }
        }

        /// <summary>
        /// Unlike the single-argument overload, this skips the base handling and sets a new payment
        /// method. Only BeforePay, PaymentError, AfterPay and WaitAnswerFromGov have an effect.
        /// </summary>
        public override void ChangeOperation(CashRegisterState operation, PaymentStatus paymentMethod)
        {
            var next = new RROState(operation, DocType, paymentMethod, PaymentOrder);
            SwitchPayment(next);
        }

        public override void ResetCashRegister()
        {
            Reset();
        }

        private void SwitchPayment(RROState nextState)
        {
            switch (nextState.Operation)
            {
                case CashRegisterState.BeforePay:
                case CashRegisterState.PaymentError:
                    ThrowIfAlreadyPayed();
                    context.State = new PaymentState(context, nextState);
                    break;
                case CashRegisterState.AfterPay:
                    ThrowIfAlreadyPayed();
                    AfterPay();
                    break;
                case CashRegisterState.WaitAnswerFromGov:
                    context.State = new FiscalizingState(context, nextState);
                    break;
            }
        }

        private void ThrowIfAlreadyPayed()
        {
            var message = "Неможливо змінити чек після його cплати";
            // Tests the current state's operation, not the requested one, so the check blocks only
            // while this state sits at AfterPay.
            if (compositeState.Operation == CashRegisterState.AfterPay)
                throw new System.NotSupportedException(message);
        }

        private void AfterPay()
        {
            // Two-step methods wait for terminal confirmation before fiscalizing, while others go
            // straight to the fiscal request.
            var operation = IsTwoStepPayment ?
                CashRegisterState.ConfirmTerminalPayment :
                CashRegisterState.WaitAnswerFromGov;

            var nextState = new RROState(operation, DocType, PaymentMethod, PaymentOrder);
            if (IsTwoStepPayment)
            {
                context.State = new PaymentState(context, nextState);
                return;
            }

            context.State = new FiscalizingState(context, nextState);
        }

        /// <summary>
        /// A new list is built on each access; membership alone decides the two-step flow.
        /// </summary>
        private bool IsTwoStepPayment => new List<PaymentStatus>
        {
            PaymentStatus.PayedCombined,
            PaymentStatus.PayedWithCard
        }.Contains(PaymentMethod);
    }
}
