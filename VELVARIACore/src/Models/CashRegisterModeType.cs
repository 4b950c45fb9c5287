/*
 * Register working mode: ordinary sale or pawnshop.
 */
namespace VELVARIA.Core.Models
{
    public enum CashRegisterModeType
    {
        Sale,
        Pawnshop
    }
}
