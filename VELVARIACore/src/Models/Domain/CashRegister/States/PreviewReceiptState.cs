
namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    /// <summary>
    /// Receipt preview shown before or during payment. Any outcome in the listed cases returns
    /// control to PaymentState.
    /// </summary>
    class PreviewReceiptState : BaseCashRegisterState
    {
        public PreviewReceiptState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override bool CanCancel => true;

        public override bool CanChangeDocument => true;

        public override void ChangeOperation(CashRegisterState operation)
        {
            base.ChangeOperation(operation);

            var nextState = new RROState(operation, DocType, PaymentMethod, PaymentOrder);

            switch (operation)
            {
                // BeforePay (the stage the preview was opened from), PaymentError, ConfirmedPayment
                // and ConfirmTerminalPayment all go to PaymentState, which then decides the next
                // step from the operation.
                case CashRegisterState.BeforePay:
                case CashRegisterState.PaymentError:
                case CashRegisterState.ConfirmedPayment:
                case CashRegisterState.ConfirmTerminalPayment:
                    context.State = new PaymentState(context, nextState);
                    break;
            }
        }

        public override void ResetCashRegister()
        {
            Reset();
        }
    }
}
