/*
 * Exposes a read-only ReceiptViewModel so callers can reach a receipt through any implementer.
 */
namespace VELVARIA.ViewModels
{
    public interface IHasReceipt
    {
        ReceiptViewModel ReceiptVM { get; }
    }
}
