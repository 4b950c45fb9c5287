/*
 * Grid identifiers with Undefined at -1, so ReceiptHistory is 0 and GoodsGroup is 7.
 */
namespace VELVARIA.ViewModels.UtilityViewModels
{
    public enum GridID
    {
        Undefined = -1,
        ReceiptHistory,
        PostponedReceipts,
        Reports,
        ReturnReceipt,
        GoodsMain,
        SalesReceipt,
        RatesView,
        GoodsGroup
    }
}
