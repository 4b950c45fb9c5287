using System;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Данные ответа платежного терминала; ReceiptPay.FillTerminalInfo copies them onto a payment
    /// by property name.
    /// </summary>
    public class TerminalPaymentInfo
    {
        public string AcquireName { get; set; }

        public long? InvoiceNumber { get; set; }

        public string TerminalID { get; set; }

        public string ApprovalCode { get; set; }

        public string IssuerName { get; set; }

        public string RRN { get; set; }

        public string PAN { get; set; }

        public int? SignVerif { get; set; }

        public decimal? Amount { get; set; }

        public DateTime? TransactionDate { get; set; }
    }
}
