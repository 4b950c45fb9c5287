/*
 * Document kind chosen at the register: none, a sale or a return.
 */
namespace VELVARIA.Core.Models
{
    public enum CashRegisterDocType
    {
        None,
        Sales,
        Return
    }
}
