/*
 * Check document types with explicit values that are not declared in numeric order. Shift and
 * offline markers start at 100, and Undefined is -1.
 */
namespace VELVARIA.LANLAREL
{
    public enum LANLARELCheckDocumentType
    {
        Undefined = -1,
        SaleGoods = 0,
        CashWithdrawal = 3,
        Pawnshop = 4,
        OpenShift = 100,
        CloseShift = 101, 
        OfflineBegin = 102,
        OfflineEnd = 103,
        TransferFunds = 1,
        CurrencyExchange = 2
    }
}
