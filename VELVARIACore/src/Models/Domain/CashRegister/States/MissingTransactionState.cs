
/*
 * State for a terminal payment awaiting confirmation; it allows cancelling and changing the
 * document. PaymentError returns to PaymentState, and WaitAnswerFromGov moves to FiscalizingState
 * with the same document type, method and order.
 */
namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    public class MissingTransactionState : BaseCashRegisterState
    {
        public MissingTransactionState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override bool CanChangeDocument => true;

        public override bool CanCancel => true;

        public override void ChangeOperation(CashRegisterState operation)
        {
            base.ChangeOperation(operation);
            // Only the operation changes; payment method and order carry over into the next state.
            var nextState = new RROState(operation, DocType, PaymentMethod, PaymentOrder);

            switch (operation)
            {
                case CashRegisterState.PaymentError:
                    context.State = new PaymentState(context, nextState);
                    break;
                case CashRegisterState.WaitAnswerFromGov:
                    context.State = new FiscalizingState(context, nextState);
                    break;
            }
        }
    }
}
