/*
 * Maps a combined register state to the state object that handles it. Only Operation picks the
 * class, and the whole RROState is passed on, except in the empty case, where EmptyState builds
 * its own fixed default. A null state is treated as Empty.
 */
using VELVARIA.Core.Models.Domain.CashRegister.States;
using System;

namespace VELVARIA.Core.Models.Domain.CashRegister
{
    public class CashRegisterStateFactory
    {
        public ICashRegisterState CreateState(RROState state, ICashRegisterContext context)
        {
            switch (state?.Operation ?? CashRegisterState.Empty)
            {
                case Models.CashRegisterState.Empty:
                    return new EmptyState(context);
                case CashRegisterState.PrepareReceipt:
                    return new PrepareState(context, state);
                case CashRegisterState.BeforePay:
                case CashRegisterState.AfterPay:
                case CashRegisterState.PaymentError:
                    return new PaymentState(context, state);
                case CashRegisterState.WaitAnswerFromGov:
                    return new FiscalizingState(context, state);
                case CashRegisterState.ShowFiscalisedReceipt:
                    return new FiscalizedState(context, state);
                default:
                    // Any Operation value without a case above ends here with an exception instead
                    // of a default state.
                    throw new InvalidOperationException("Недопустима операція");
            }
        }
    }
}
