/*
 * Side panel states with Undefined pinned at -1, so Start is 0 and PreviewReceipt is 6.
 */
namespace VELVARIA.ViewModels
{
    public enum CashRegisterSidePanel
    {
        Undefined = -1,
        Start,
        Payment,
        Fiscalized,
        ReturnStart,
        ConfirmTerminalPayment,
        ReturnPayment,
        PreviewReceipt
    }
}
