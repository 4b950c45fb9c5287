/*
 * Read-only receipt facts: has sales, is paid, has a parent.
 */
namespace VELVARIA.Core.Models.Domain.CashRegister
{
    public interface IReceiptState
    {
        bool HasSales { get; }
        bool Payed { get; }
        bool HasParent { get; }
    }
}
