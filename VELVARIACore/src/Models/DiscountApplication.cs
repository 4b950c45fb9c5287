/*
 * Where a discount applies: previous sale, subtotal or special.
 */
namespace VELVARIA.Core.Models
{
    public enum DiscountApplication
    {
        PreviousSale,
        SubTotal,
        Special
    }
}
