/*
 * Display modes with explicit values, Generic 0 through ReceiptService 3, fixed regardless of
 * member order.
 */
namespace VELVARIA.ViewModels
{
    public enum DocumentDisplayMode
    {
        Generic = 0,
        ReceiptSales = 1,
        Report = 2,
        ReceiptService = 3
    }
}
