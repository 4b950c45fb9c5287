/*
 * Kinds of receipt message lines; each operation class returns one of these from its
 * OperationType.
 */
namespace VELVARIA.Core.API
{
    internal enum OperationType
    {
        Price,
        Discount,
        Payment,
        Total
    }
}
