/*
 * Declares receipt operations above storage: setting status in two variants, one named as not
 * saving, payment validation with an error text, and applying payments. It also covers async
 * lookups wrapped in GenericResult, loading a full or parent receipt, and refreshing a receipt.
 */
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.Receipts;
using System;
using System.Threading.Tasks;

namespace VELVARIA.Core.Services
{
    public interface IReceiptService
    {
        void SetStatus(Receipt receipt, DocumentStatus status);
        void SetStatusWihoutSave(Receipt receipt, DocumentStatus status);
        bool ValidatePayment(PaymentInfo payment, out string errorText);
        void PerformPayment(PaymentStatus status, Receipt receipt);
        void SetPayment(Receipt receipt, PaymentInfo paymentInfo);
        Task<GenericResult<Receipt>> AttemptGetReturnReceipt(long rroFiscalNumber, string fiscalNumber);
        Task<GenericResult<Receipt>> AttemptGetReceipt(ReceiptRequest request);
        Receipt GetParent(Receipt receipt);
        Receipt GetFullReceipt(Guid ID);

        void RefreshReceipt(Receipt receipt);
    }
}
