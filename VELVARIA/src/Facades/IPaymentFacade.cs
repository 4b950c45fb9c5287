/*
 * Contract for payment handling on a receipt: setting payment info, validating it, and confirming
 * a payment status. It also reports whether terminal payment is possible.
 */
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.Core.Services;
using VELVARIA.ViewModels;

namespace VELVARIA.Facades
{
    public interface IPaymentFacade
    {
        bool CanPayWithTermnial { get; }

        void SetPayment(ReceiptViewModel receipt, PaymentInfo info);
        bool ValidatePayment(PaymentInfo payment);
        void ConfirmPayment(ReceiptViewModel receipt, PaymentStatus status);
    }
}
