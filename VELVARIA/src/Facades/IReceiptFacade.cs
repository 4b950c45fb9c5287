/*
 * Contract for asynchronous receipt operations: storno, sending sales and service receipts, and
 * fetching a receipt or a return receipt, plus a synchronous lookup of a receipt's parent.
 */
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.ViewModels;
using System.Threading.Tasks;

namespace VELVARIA.Facades
{
    public interface IReceiptFacade
    {
        Task<bool> StornoReceipt(ReceiptViewModel receipt);
        Task<bool> SendSalesReceipt(ReceiptViewModel receipt);
        Task<bool> SendServiceReceipt(ReceiptViewModel receipt, bool noShowReceipt = false);
        ReceiptViewModel GetParent(ReceiptViewModel receiptViewModel);
        Task<GenericResult<ReceiptViewModel>> AttemptGetReturnReceipt(long rroFiscalNumber, string fiscalNumber);
        Task<GenericResult<ReceiptViewModel>> AttemptGetReceipt(ReceiptRequest request);
    }
}
