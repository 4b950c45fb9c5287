/*
 * System kind of a good: none or pawnshop.
 */
namespace VELVARIA.Core.Models
{
    public enum SystemGoodsType
    {
        None,
        Pawnshop
    }
}
