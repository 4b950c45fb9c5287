/*
 * Whether a discount is a fixed sum or a percentage.
 */
namespace VELVARIA.Core.Models
{
    public enum DiscountType
    {
        Sum,
        Percent
    }
}
