/*
 * State while a receipt waits for the fiscal answer. ShowFiscalisedReceipt moves to
 * FiscalizedState. AfterPay rolls back: card or combined payments return to PaymentState at
 * ConfirmTerminalPayment, and any other method returns to PrepareState at BeforePay. Other
 * operations cause no state switch here.
 */
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    public class FiscalizingState : BaseCashRegisterState
    {
        public FiscalizingState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override void ChangeOperation(CashRegisterState operation)
        {
            base.ChangeOperation(operation);
            // Keeps document type, method and order, and is used only for the fiscalized
            // transition.
            var nextState = new RROState(operation, compositeState.DocType, compositeState.Method, PaymentOrder);
            switch (operation)
            {
                case CashRegisterState.AfterPay:
                    RevertState();
                    break;
                case CashRegisterState.ShowFiscalisedReceipt:
                    context.State = new FiscalizedState(context, nextState);
                    break;
            }
        }

        private void RevertState()
        {
            // Card and combined payments go through the terminal, so their method is kept and they
            // return to waiting for terminal confirmation instead of being discarded.
            var isTwoStepPayed = new List<PaymentStatus>
            {
                PaymentStatus.PayedWithCard,
                PaymentStatus.PayedCombined
            }.Contains(PaymentMethod);

            var operation = isTwoStepPayed ?
                CashRegisterState.ConfirmTerminalPayment :
                CashRegisterState.BeforePay;

            // For cash-only payments the method is reset to Undefined, so the receipt goes back to
            // preparation as if unpaid.
            var status = isTwoStepPayed ? PaymentMethod : PaymentStatus.Undefined;
            var state = new RROState(operation, DocType, status, PaymentOrder);

            if (isTwoStepPayed)
            {
                context.State = new PaymentState(context, state);
                return;
            }

            context.State = new PrepareState(context, state);
        }
    }
}
