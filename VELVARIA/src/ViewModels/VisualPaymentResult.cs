/*
 * Payment outcome whose default zero value is Absent, followed by Success and Error.
 */
namespace VELVARIA.ViewModels
{
    public enum VisualPaymentResult
    {
        Absent,
        Success,
        Error
    }
}
