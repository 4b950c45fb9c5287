/*
 * Table identifiers passed to DeleteTableMarksByTable; Goods is 1.
 */
namespace VELVARIA.Core.Models
{
    public enum Tables
    {
        Goods = 1
    }
}
