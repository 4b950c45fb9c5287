/*
 * Operation stages of the register, from Empty through payment and awaiting the government answer
 * to showing the fiscalised receipt.
 */
namespace VELVARIA.Core.Models
{
    public enum CashRegisterState
    {
        Empty,
        PrepareReceipt,
        BeforePay,
        AfterPay,
        PaymentError,
        WaitAnswerFromGov,
        ShowFiscalisedReceipt,
        ConfirmTerminalPayment,
        PreviewReceipt,
        ConfirmedPayment
    }
}
