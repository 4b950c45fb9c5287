/*
 * Wraps one receipt payment record for display: amounts, card-terminal details and labels read
 * from the model, plus a return flag set only by the subtype constructor. PaymentDisplayMode picks
 * the layout. The nested comparers sort payments by a fixed (form, subtype) sequence, one for
 * reports and one for receipts. CompareTo gives a plain descending order by form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using static VELVARIA.Core.Models.Receipt;

namespace VELVARIA.ViewModels.ReceiptViewModels
{
	public class PaymentViewModel : ViewModelBase, IComparable<PaymentViewModel>
	{
		private ReceiptPay model;
		/// <summary>
		/// Stays false when the single-argument constructor is used, so ReceiptType then shows the
		/// payment wording.
		/// </summary>
		private bool isReturnReceipt;

		public PaymentViewModel(ReceiptPay model)
		{
			this.model = model;
		}
		public PaymentViewModel(ReceiptPay model, LANLARELCheckDocumentSubType subType) : this(model)
		{
			this.isReturnReceipt = subType == LANLARELCheckDocumentSubType.CheckReturn;
		}

		public PaymentDisplayType PaymentDisplayMode
		{
			get
			{
				// A card payment not made through the terminal does not get the card layout and
				// falls through to the remainder check.
				if (model.PaymentFormID == PaymentType.Card && model.PayedWithTerminal)
				{
					return PaymentDisplayType.Card;
				}
				else if (model.RemainderSum != null)
				{
					return PaymentDisplayType.CashWithRemainder;
				}
				else
				{
					return PaymentDisplayType.Default;
				}
			}
		}

		/// <summary>
		/// The lifted comparison treats a null RemainderSum as not greater than zero, so TotalSum
		/// is shown; e.g. RemainderSum 20 with ProvidedSum 500 shows 500, while a null remainder
		/// with TotalSum -150 shows 150.
		/// </summary>
		public decimal DisplaySum => Math.Abs(model.RemainderSum > 0 ? model.ProvidedSum ?? 0 : model.TotalSum);

		/// <summary>
		/// Null and negative remainders both count as no remainder.
		/// </summary>
		public bool HasRemainder => Remainder > 0;
		public decimal Remainder => model.RemainderSum ?? 0;

		public PaymentType Type => model.PaymentFormID;

		public string DisplayName
		{
			get
			{
				string displayName = string.Empty;
				switch (model.PaymentFormID)
				{
					default:
						displayName = model.PaymentFormName;
						break;
				}
				return displayName;
			}
		}

		public string BankName => model.AcquireName;
		public string TerminalID => model.TerminalID;
		public string ReceiptType => isReturnReceipt ? "ПОВЕРНЕННЯ" : "ОПЛАТА";
		public string IssuerName => model.IssuerName;

		public string PAN => model.PAN;
		public string AuthCode => model.ApprovalCode;
		public string RRN => model.RRN;
		/// <summary>
		/// A missing transaction date is shown as DateTime.MinValue.
		/// </summary>
		public DateTime TransactionDate => model.TransactionDate ?? new DateTime(1, 1, 1);
		public string InvoiceNumber => model.InvoiceNumber?.ToString();
		public string SignVerif => model.SignVerif == 1 ? "Підпис" : "Підпис власника карти не потрібен";

		/// <summary>
		/// Negated, so higher PaymentFormID values sort first; a null other returns 1, placing null
		/// ahead of this instance.
		/// </summary>
		public int CompareTo(PaymentViewModel other) => other is null ? 1 : -model.PaymentFormID.CompareTo(other.model.PaymentFormID);
		/// <summary>
		/// A null subtype matches only a record whose PaymentSubTypeID is also null.
		/// </summary>
		public bool CorrespondType(PaymentType type, PaymentSubType? subtype) => model.PaymentFormID == type && model.PaymentSubTypeID == subtype;

		public abstract class PaymentComparer : IComparer<PaymentViewModel>
		{
			protected abstract (PaymentType type, PaymentSubType subtype)[] Order { get; }

			/// <summary>
			/// Null entries sort after all non-null ones.
			/// </summary>
			public int Compare(PaymentViewModel x, PaymentViewModel y) => x is null && y is null ? 0 : x is null ? 1 : y is null ? -1 : CompareBody(x, y);

			public int CompareBody(PaymentViewModel x, PaymentViewModel y)
			{
				var _x = (x.model.PaymentFormID, x.model.PaymentSubTypeID ?? 0);
				var _y = (y.model.PaymentFormID, y.model.PaymentSubTypeID ?? 0);
				// A null subtype is looked up as 0, and a pair missing from Order gets index -1,
				// so it sorts before every listed pair; e.g. in the receipt order Cash is at 2 and
				// Card at 5, so Cash comes first.
				return Array.IndexOf(Order, _x).CompareTo(Array.IndexOf(Order, _y));
			}
		}

		public class PaymentsReportComparer : PaymentComparer
		{
			(PaymentType, PaymentSubType)[] order = new[] { (PaymentType.Cash, (PaymentSubType)0), (PaymentType.Card, (PaymentSubType)0), (PaymentType.PrePayment, (PaymentSubType)1),
				(PaymentType.PrePayment, (PaymentSubType)0), (PaymentType.Credit, (PaymentSubType)0), (PaymentType.AfterPayment, (PaymentSubType)0) };
			protected override (PaymentType type, PaymentSubType subtype)[] Order => order;
		}
		public class PaymentsReceiptComparer : PaymentComparer
		{
			(PaymentType, PaymentSubType)[] order = new[] { (PaymentType.PrePayment, (PaymentSubType)0), (PaymentType.Credit, (PaymentSubType)0), (PaymentType.Cash, (PaymentSubType)0),
				(PaymentType.PrePayment, (PaymentSubType)1), (PaymentType.AfterPayment, (PaymentSubType)0), (PaymentType.Card, (PaymentSubType)0) };
			protected override (PaymentType type, PaymentSubType subtype)[] Order => order;
		}
	}
}
