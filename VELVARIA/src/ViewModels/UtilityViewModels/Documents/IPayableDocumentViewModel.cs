/*
 * Internal contract exposing two read-only strings, a payment name and a payment order name.
 */
namespace VELVARIA.ViewModels.UtilityViewModels.Documents
{
    internal interface IPayableDocumentViewModel
    {
        string PaymentName { get; }
        string PaymentOrderName { get; }
    }
}
