/*
 * Describes a search for a receipt by fiscal number. Correspond tests one receipt against every
 * filter that is set and requires all of them to match.
 */
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Models.Domain.Receipts
{
	public class ReceiptRequest
	{
		public ReceiptRequest(long rroFisclaNumber, string receiptFiscalNumber, LANLARELCheckDocumentSubType subType)
		{
			RroFisclaNumber = rroFisclaNumber;
			ReceiptFiscalNumber = receiptFiscalNumber;
			SubType = subType;
			// Type is always set to SaleGoods here, so every request also filters on that document
			// type.
			Type = LANLARELCheckDocumentType.SaleGoods;
		}

		public long RroFisclaNumber { get; }

		public string ReceiptFiscalNumber { get; }

		public LANLARELCheckDocumentSubType? SubType { get; }

		public LANLARELCheckDocumentType? Type { get; }

		public PaymentOrder? PaymentOrder { get; set; }

		public DocumentStatus? Status { get; set; }

		/// <summary>
		/// On by default, so canceled receipts are excluded unless a caller turns this off.
		/// </summary>
		public bool SkipCanceled { get; set; } = true;

		public bool Correspond(Receipt receipt)
		{
			var res = true;

			if (PaymentOrder.HasValue)
				res = res && receipt.PaymentOrder == PaymentOrder.Value;
			if (Type.HasValue)
				res = res && receipt.DocType == Type.Value;
			// Undefined asks for any subtype, as in ReceiptEngine.SearchReceiptsByFiscalNumber.
			if (SubType.HasValue && SubType.Value != LANLARELCheckDocumentSubType.Undefined)
				res = res && receipt.DocSubType == SubType.Value;
			if (SkipCanceled)
				res = res && receipt.Status != DocumentStatus.Canceled;
			if (Status.HasValue)
				res = res && receipt.Status == Status.Value;

			// The fiscal number check always applies and is an exact, case-sensitive match.
			res = res && receipt.FiscalNumber == ReceiptFiscalNumber;

			return res;
		}
	}
}
