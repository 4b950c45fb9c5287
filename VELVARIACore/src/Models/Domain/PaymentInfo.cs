using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Exceptions;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Models.Domain
{
	public class PaymentInfo
	{
		private readonly List<ReceiptPay> payments = new List<ReceiptPay>();

		private PaymentInfo(PaymentStatus paymentMethod, LANLARELCheckDocumentSubType documentType)
		{
			Method = paymentMethod;
			DocumentType = documentType;
		}

		/// <summary>
		/// Rebuilds payment data from a receipt that already has payments; an empty payment list is
		/// rejected.
		/// </summary>
		public PaymentInfo(Receipt receipt) : this(receipt.PaymentStatus, receipt.DocSubType)
		{
			if (receipt.Payments.Count == 0)
			{
				throw new ArgumentException("В метод повині передаватись чеки вже з заповненою оплатою", nameof(receipt));
			}
			FillFromReceipt(receipt);
		}

		/// <summary>
		/// Конструктор для закрывающего или возвратного чека
		/// </summary>
		public PaymentInfo(Receipt receipt, PaymentStatus paymentMethod, bool isNew = true) : this(paymentMethod, receipt.DocSubType)
		{
			// An existing receipt is copied as it is; only a new one has its sum and payments
			// worked out from scratch.
			if (!isNew)
			{
				FillFromReceipt(receipt);
				return;
			}

			// Method must be set before ResolveSum and InitPayments, because both the rounding and
			// the choice of payment lines depend on it.
			Method = ResolvePaymentMethod(paymentMethod, receipt);
			ResolveSum(receipt);

			InitPayments();
		}

		/// <summary>
		/// Метод, определяющий способ оплаты
		/// </summary>
		public PaymentStatus Method { get; }

		public LANLARELCheckDocumentSubType DocumentType { get; }

		/// <summary>
		/// Сумма оплаты - используется при возврате
		/// </summary>
		public decimal Sum { get; private set; }

		public decimal? NonRoundedSum { get; private set; }

		public decimal? RoundedSum { get; private set; }

		public bool AskForRRN { get; set; }

		public bool PayedWithTerminal => this[PaymentType.Card]?.PayedWithTerminal ?? false;


		/// <summary>
		/// Платеж предназначен для проведения через модуль эквайринга
		/// </summary>
		public bool ForTerminal
		{
			get
			{
				var payment = this[PaymentType.Card];
				return payment != null && payment.TotalSum > 0;
			}
		}

		public decimal ActualSum => Payments.Sum(p => p.TotalSum);

		/// <summary>
		/// Opening amount for each payment line. A combined payment starts every line at zero for
		/// the user to split. Prepayment keeps the unrounded sum. Any method other than card is
		/// rounded first.
		/// </summary>
		private decimal InitialSum
		{
			get
			{
				if (Method == PaymentStatus.PayedCombined)
					return decimal.Zero;

				if (Method == PaymentStatus.PayedPrepayment)
					return NonRoundedSum ?? Sum;

				// Rounding changes Sum in place, so every later read gets the rounded value.
				if (Method != PaymentStatus.PayedWithCard)
					RoundSum();

				return Sum;
			}
		}

		/// <summary>
		/// Without subType, this finds only payments whose subtype is null, so prepayment lines
		/// (which have subtypes) need it passed explicitly.
		/// </summary>
		public ReceiptPay this[PaymentType type, PaymentSubType? subType = null] => payments.FirstOrDefault(p => p.PaymentFormID == type && p.PaymentSubTypeID == subType);

		public bool HasPayment(PaymentType paymentType) => payments.Any(p => p.PaymentFormID == paymentType && p.TotalSum > decimal.Zero);

		/// <summary>
		/// Количество и-заполненных способов оплаты
		/// </summary>
		public int Count => payments.Count(p => p.TotalSum > decimal.Zero);

		public IEnumerable<ReceiptPay> Payments => payments;

		/// <summary>
		/// Обработка оплаты через эквайринг для проведения - используется при возврате
		/// </summary>
		/// <param name="parent">Чек продажи</param>
		/// <param name="askForRRNCallback">Method for ask RRN from user</param>
		/// <returns></returns>
		public bool PrepareForTerminalReturn(Receipt parent, Func<string> askForRRNCallback)
		{
			var card = this[PaymentType.Card];
			if (card == null)
				return true;

			// Если родительский чек был проведен через терминал, то идентификатор транзакции будет определен сразу
			if (parent.PayedWithTerminal)
			{
				var parentInfo = new PaymentInfo(parent);
				card.ParentRRN = parentInfo[PaymentType.Card].RRN;
			}

			// The user is asked only if no RRN was found; an empty answer cancels the return.
			if (AskForRRN && card.ParentRRN == null)
			{
				var rrn = askForRRNCallback.Invoke();
				if (string.IsNullOrEmpty(rrn))
					return false;
				card.ParentRRN = rrn;
			}

			return true;
		}

		/// <summary>
		/// The order here sets the order of Payments: cash, card, prepayment, credit. A combined
		/// payment gets all four lines.
		/// </summary>
		private void InitPayments()
		{
			Prepare(new[] { PaymentStatus.PayedWithoutChange, PaymentStatus.PayedWithCash, PaymentStatus.PayedCombined }, PrepareCash);
			Prepare(new[] { PaymentStatus.PayedWithCard, PaymentStatus.PayedCombined }, PrepareCard);
			Prepare(new[] { PaymentStatus.PayedPrepayment, PaymentStatus.PayedCombined }, PreparePrePayment);
			Prepare(new[] { PaymentStatus.PayedCombined }, PrepareCredit);
		}

		/// <summary>
		/// Заполнение платежей - используется в конструкторах, которые отвечают за разные компоненты
		/// </summary>
		private void Prepare(PaymentStatus[] forms, Func<IEnumerable<ReceiptPay>> createPayment)
		{
			if (!forms.Contains(Method))
				return;
			payments.AddRange(createPayment.Invoke());
		}

		/// <summary>
		/// Формирование платежа наличными, возможно и оплата с выдачей сдачи
		/// </summary>
		private IEnumerable<ReceiptPay> PrepareCash()
		{
			var payment = new ReceiptPay(InitialSum, PaymentType.Cash);

			// A sale paid in cash that may need change starts with nothing provided; a return or a
			// no-change payment keeps the defaults that ReceiptPay sets.
			if (Method != PaymentStatus.PayedWithoutChange && DocumentType != LANLARELCheckDocumentSubType.CheckReturn)
				payment.RemainderSum = payment.ProvidedSum = 0;
			return new[] { payment };
		}

		/// <summary>
		/// Формирование платежа картой/пластиковой картой без предоплаты
		/// </summary>
		private IEnumerable<ReceiptPay> PrepareCard()
		{
			return new[] { new ReceiptPay(InitialSum, PaymentType.Card) };
		}

		/// <summary>
		/// Формирование платежа предоплатой
		/// </summary>
		private IEnumerable<ReceiptPay> PreparePrePayment()
		{
			// Plain prepayment adds a zero after-payment line with a Cash subtype; a combined
			// payment gets a single prepayment line with a Card subtype.
			var subType = Method == PaymentStatus.PayedPrepayment ? PaymentSubType.Cash : PaymentSubType.Card;
			var retList = new List<ReceiptPay>();
			retList.Add(new ReceiptPay(InitialSum, PaymentType.PrePayment, subType));
			if (Method == PaymentStatus.PayedPrepayment)
				retList.Add(new ReceiptPay(0, PaymentType.AfterPayment, subType));

			return retList;
		}

		private IEnumerable<ReceiptPay> PrepareCredit() => new[] { new ReceiptPay(InitialSum, PaymentType.Credit) };

		/// <summary>
		/// Округляем сумму до ближайшей копейки - для наличных и купонов - первый аргумент для округления
		/// </summary>
		private void RoundSum()
		{
			// Example: if Round1 turns 10.07 into 10.10, then NonRoundedSum is 10.07, Sum is 10.10
			// and RoundedSum is -0.03. When nothing changes, both stay null.
			var round = Sum.Round1();
			if (round == Sum)
				return;

			NonRoundedSum = Sum;
			Sum = round;

			RoundedSum = NonRoundedSum - Sum;
		}

		/// <summary>
		/// Определяем сумму платежа
		/// </summary>
		private void ResolveSum(Receipt receipt)
		{
			// Prefers the pre-rounding sum so rounding is redone from the original amount.
			if (receipt.NonRoundSum.HasValue)
			{
				Sum = receipt.NonRoundSum.Value;
			}
			else
			{
				Sum = receipt.Sum;
			}
		}

		/// <summary>
		/// Способ инициализации из уже созданного чека
		/// </summary>
		private void FillFromReceipt(Receipt receipt)
		{
			payments.AddRange(receipt.Payments);
			Sum = receipt.Sum;
			NonRoundedSum = receipt.NonRoundSum;
			RoundedSum = receipt.RoundSum;
		}

		private PaymentStatus ResolvePaymentMethod(PaymentStatus method, Receipt receipt)
		{
			return method;
		}
	}
}
