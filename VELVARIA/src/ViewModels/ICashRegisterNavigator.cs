/*
 * Extends ICashRegisterContext with a wait-bar visibility toggle, the current
 * CashRegisterOperation, and a Refresh call.
 */
using VELVARIA.Core.Models.Domain.CashRegister;

namespace VELVARIA.ViewModels
{
    public interface ICashRegisterNavigator : ICashRegisterContext
    {
        void SetWaitBarVisibility(bool visible);
		
		CashRegisterOperation OperationView { get; }
        void Refresh();
    }
}
