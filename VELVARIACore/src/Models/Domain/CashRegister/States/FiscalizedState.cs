/*
 * State after a receipt is fiscalized: the document may be changed, and a reset uses the shared
 * Reset logic.
 */
namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
    public class FiscalizedState : BaseCashRegisterState
    {
        public FiscalizedState(ICashRegisterContext context, RROState state)
            : base(context, state)
        { }

        public override bool CanChangeDocument => true;

        public override void ResetCashRegister()
        {
            Reset();
        }
    }
}
