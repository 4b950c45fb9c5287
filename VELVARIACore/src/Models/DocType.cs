/*
 * Separates receipts from other documents.
 */
namespace VELVARIA.Core.Models
{
    public enum DocType
    {
        Receipt,
        Document
    }
}
