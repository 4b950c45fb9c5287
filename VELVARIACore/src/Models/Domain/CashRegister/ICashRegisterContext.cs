/*
 * Pairs a replaceable register state with a read-only receipt state.
 */
namespace VELVARIA.Core.Models.Domain.CashRegister
{
    public interface ICashRegisterContext
    {
        ICashRegisterState State { get; set; }
        IReceiptState ReceiptState { get;}
    }
}
