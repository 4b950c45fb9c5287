/*
 * Whether a discount source is manual or general.
 */
namespace VELVARIA.Core.Models
{
    public enum DiscountSource
    {
        Manual,
        General
    }
}
