/*
 * State while a receipt is being prepared. Paying needs at least one sale, and a return also needs
 * a parent receipt. Cancelling needs sales, and postponing is further limited to sales-order
 * receipts. Editing is blocked for afterpayment receipts and for prepayment returns. Choosing a
 * payment moves to PaymentState on PaymentError or to FiscalizingState on WaitAnswerFromGov, and
 * other operations are ignored.
 */
using VELVARIA.Core.Services;

namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    public class PrepareState : BaseCashRegisterState
    {
        public override bool CanChangeDocument => true;

        public override bool CanPay
        {
            get
            {
                // A return without a parent receipt cannot be paid, however many sales it holds.
                if (DocType == CashRegisterDocType.Return &&
                    context.ReceiptState.HasParent == false)
                {
                    return false;
                }

                return context.ReceiptState.HasSales;
            }
        }

        public override bool CanCancel => context.ReceiptState.HasSales;

        public override bool CanPostpone => CanCancel && PaymentOrder == PaymentOrder.Sales;

        public override bool CanEdit
        {
            get
            {
                // E.g. a prepayment return gives false, any afterpayment receipt gives false, and
                // a sales-order receipt gives true.
                if (DocType == CashRegisterDocType.Return && PaymentOrder == PaymentOrder.Prepayment)
                    return false;

                return PaymentOrder != PaymentOrder.Afterpayment;
            }
        }

        public PrepareState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override void ResetCashRegister()
        {
            Reset();
        }

        public override void ChangeOperation(CashRegisterState operation, PaymentStatus paymentMethod)
        {
            // The payment method chosen by the caller replaces the current one in the next state.
            var nextState = new RROState(operation, DocType, paymentMethod, PaymentOrder);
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
