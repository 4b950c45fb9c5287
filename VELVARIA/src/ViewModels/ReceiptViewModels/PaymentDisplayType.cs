/*
 * Three payment display variants, implicitly numbered 0 to 2 starting from Default.
 */
namespace VELVARIA.ViewModels.ReceiptViewModels
{
    public enum PaymentDisplayType
    {
        Default,
        Card,
        CashWithRemainder,
    }
}
