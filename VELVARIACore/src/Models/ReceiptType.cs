/*
 * Receipt kinds; only the sales receipt is defined.
 */
namespace VELVARIA.Core.Models
{
    public enum ReceiptType
    {
        SalesReceipt
    }
}
