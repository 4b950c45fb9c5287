/*
 * Edits how a receipt's total is split across payment forms, reading and writing the ReceiptPay
 * entries in receipt.Payments whose PaymentFormID matches. Changing one side of a linked pair
 * recomputes the other so the payments add up to receipt.Sum: cash with card, and prepayment with
 * after-payment, whose percentages are kept summing to 100. Cash also tracks the money handed over
 * and the change due. The card entry's terminal and transaction details are exposed through the
 * lazily found PaymentCartModel. Setters update the models directly and then raise PropertyChanged
 * for each dependent value they altered.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Linq;

namespace VELVARIA.ViewModels.ReceiptViewModels
{
    public class ReceiptEditPaymentViewModel : ViewModelBase
    {
        /// <summary>
        /// Payments live in receipt.Payments; the sum setters require an entry of their form to
        /// exist, while the getters fall back to 0 when it does not.
        /// </summary>
        private readonly Receipt receipt;
        /// <summary>
        /// The percent fields are not read from the receipt; they are filled only by
        /// PreparePrepaymentPercents and by the sum and percent setters.
        /// </summary>
        private decimal afterPaymentPercents;
        private decimal prepaymentPercents;
        /// <summary>
        /// Cache behind PaymentCartModel.
        /// </summary>
        private ReceiptPay paymentCardModel;
        private string transactionDateString = string.Empty;

        public ReceiptEditPaymentViewModel(Receipt receipt)
        {
            this.receipt = receipt;
        }

        public decimal CashSum
        {
            get
            {
                return GetPayment(PaymentType.Cash);
            }

            set
            {
                var model = GetPaymentModel(PaymentType.Cash);
                // A cash change recomputes card as the rest of the total: receipt 100 with cash
                // set to 30 and no other payments gives card 70. Card is written through MoveSum,
                // not CardSum, so the card setter does not push the amount back into cash.
                if (model.TotalSum != value)
                {
                    model.TotalSum = value;
                    OnPropertyChanged(nameof(CashSum));
                    if (HasPayment(PaymentType.Card))
                    {
                        MoveSum(PaymentType.Card);
                        OnPropertyChanged(nameof(CardSum));
                    }
                    RecalcRemainder();

                    // Clearing cash also clears the money handed over, because CashSum is 0 at
                    // this point and CustomerMoney takes that value.
                    if (model.TotalSum == 0 && CustomerMoney > 0)
                    {
                        CustomerMoney = CashSum;
                    }
                }
            }
        }

        public decimal CardSum
        {
            get
            {
                return GetPayment(PaymentType.Card);
            }

            set
            {
                var model = GetPaymentModel(PaymentType.Card);
                if (model.TotalSum != value)
                {
                    model.TotalSum = value;
                    OnPropertyChanged(nameof(CardSum));

                    // After a card change, cash gets the rest of the total (receipt 100 with card
                    // 40 gives cash 60), and any amount needing rounding then moves from cash onto
                    // card.
                    if (HasPayment(PaymentType.Cash))
                    {
                        MoveRemainingSumToCash();
                    }
                }
            }
        }

        public decimal CreditSum
        {
            get
            {
                return GetPayment(PaymentType.Credit);
            }

            set
            {
                // Credit stands alone, so no other form is rebalanced.
                var model = GetPaymentModel(PaymentType.Credit);
                if (model.TotalSum != value)
                {
                    model.TotalSum = value;
                    OnPropertyChanged(nameof(CreditSum));
                }
            }
        }

        public decimal CustomerMoney
        {
            get
            {
                // Amount handed over in cash, or 0 with no cash entry; the setter recomputes
                // Remainder from the new amount.
                return GetPaymentModel(PaymentType.Cash)?.ProvidedSum ?? 0;
            }

            set
            {
                var paymentModel = GetPaymentModel(PaymentType.Cash);
                if (paymentModel.ProvidedSum != value)
                {
                    paymentModel.ProvidedSum = value;
                    RecalcRemainder();
                }
            }
        }

        public decimal Remainder
        {
            get
            {
                // Change due, taken from the cash entry and recalculated by its RecalcRemainder
                // whenever the cash sum or CustomerMoney changes.
                return GetPaymentModel(PaymentType.Cash)?.RemainderSum ?? 0;
            }

            set
            {
                var paymentModel = GetPaymentModel(PaymentType.Cash);
                if (paymentModel.RemainderSum != value)
                {
                    paymentModel.RemainderSum = value;
                    OnPropertyChanged(nameof(Remainder));
                }
            }
        }

        public decimal PrepaymentSum
        {
            get => GetPayment(PaymentType.PrePayment);
            set
            {
                var paymentModel = GetPaymentModel(PaymentType.PrePayment);
                if (paymentModel.TotalSum != value)
                {
                    paymentModel.TotalSum = value;
                    OnPropertyChanged(nameof(PrepaymentSum));
                    // When an after-payment exists, it takes the rest of the total and both
                    // percentages are re-derived from the new sum. The fields are written
                    // directly, so the percent setters do not run and recompute the sums a second
                    // time.
                    if (HasPayment(PaymentType.AfterPayment))
                    {
                        MoveSum(PaymentType.AfterPayment);
                        prepaymentPercents = CalcHelper.CalcPercentsFromSum(receipt.Sum, PrepaymentSum);
                        // A prepayment percent of 25 makes the after-payment percent 75, and 100
                        // or more makes it 0.
                        MovePercents(ref prepaymentPercents, ref afterPaymentPercents);
                        OnPropertyChanged(nameof(AfterPaymentSum));
                        OnPropertyChanged(nameof(PrepaymentPercents));
                        OnPropertyChanged(nameof(AfterPaymentPercents));
                    }
                }
            }
        }

        public decimal PrepaymentPercents
        {
            get => prepaymentPercents;
            set
            {
                // Percent edit path: the paired percent is updated first, then prepayment becomes
                // CalcSumFromPercents of receipt.Sum and after-payment takes the remainder. Unlike
                // PrepaymentSum it does not check HasPayment, so both entries must exist.
                if (SetField(ref prepaymentPercents, value))
                {
                    MovePercents(ref prepaymentPercents, ref afterPaymentPercents);
                    var paymentModel = GetPaymentModel(PaymentType.PrePayment);
                    paymentModel.TotalSum = CalcHelper.CalcSumFromPercents(receipt.Sum, PrepaymentPercents);
                    MoveSum(PaymentType.AfterPayment);
                    OnPropertyChanged(nameof(PrepaymentSum));
                    OnPropertyChanged(nameof(AfterPaymentSum));
                    OnPropertyChanged(nameof(AfterPaymentPercents));
                }
            }
        }

        public decimal AfterPaymentSum
        {
            get => GetPayment(PaymentType.AfterPayment);
            set
            {
                var paymentModel = GetPaymentModel(PaymentType.AfterPayment);
                if (paymentModel.TotalSum != value)
                {
                    paymentModel.TotalSum = value;
                    OnPropertyChanged(nameof(AfterPaymentSum));
                    // Mirror of PrepaymentSum with the roles swapped: prepayment takes the
                    // remainder and both percentages are re-derived.
                    if (HasPayment(PaymentType.PrePayment))
                    {
                        MoveSum(PaymentType.PrePayment);
                        afterPaymentPercents = CalcHelper.CalcPercentsFromSum(receipt.Sum, AfterPaymentSum);
                        MovePercents(ref afterPaymentPercents, ref prepaymentPercents);
                        OnPropertyChanged(nameof(PrepaymentSum));
                        OnPropertyChanged(nameof(PrepaymentPercents));
                        OnPropertyChanged(nameof(AfterPaymentPercents));
                    }
                }
            }
        }

        public decimal AfterPaymentPercents
        {
            get => afterPaymentPercents;
            set
            {
                if (SetField(ref afterPaymentPercents, value))
                {
                    // Mirror of PrepaymentPercents: the after-payment percent drives its sum and
                    // prepayment takes what remains; both entries must exist.
                    MovePercents(ref afterPaymentPercents, ref prepaymentPercents);
                    var paymentModel = GetPaymentModel(PaymentType.AfterPayment);
                    paymentModel.TotalSum = CalcHelper.CalcSumFromPercents(receipt.Sum, AfterPaymentPercents);
                    MoveSum(PaymentType.PrePayment);
                    OnPropertyChanged(nameof(PrepaymentSum));
                    OnPropertyChanged(nameof(AfterPaymentSum));
                    OnPropertyChanged(nameof(PrepaymentPercents));
                }
            }
        }

        public ReceiptPay PaymentCartModel
        {
            get
            {
                // Looked up once and then reused; while no card entry exists the lookup repeats on
                // each access and the card detail setters below do nothing.
                if (paymentCardModel == null)
                {
                    paymentCardModel = GetPaymentModel(PaymentType.Card);
                }

                return paymentCardModel;
            }
        }

        public string BankName
        {
            get => PaymentCartModel?.AcquireName;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.AcquireName = value;
                    OnPropertyChanged(nameof(BankName));
                }
            }
        }

        public string TerminalID
        {
            get => PaymentCartModel?.TerminalID;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.TerminalID = value;
                    OnPropertyChanged(nameof(TerminalID));
                }
            }
        }

        public string IssuerName
        {
            get => PaymentCartModel?.IssuerName;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.IssuerName = value;
                    OnPropertyChanged(nameof(IssuerName));
                }
            }
        }

        public string PAN
        {
            get => PaymentCartModel?.PAN;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.PAN = value;
                    OnPropertyChanged(nameof(PAN));
                }
            }
        }

        public string AuthCode
        {
            get => PaymentCartModel?.ApprovalCode;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.ApprovalCode = value;
                    OnPropertyChanged(nameof(AuthCode));
                }
            }
        }

        public string RRN
        {
            get => PaymentCartModel?.RRN;
            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.RRN = value;
                    OnPropertyChanged(nameof(RRN));
                }
            }
        }

        public string TransactionDateString
        {
            get => transactionDateString; set
            {
                // The text is always kept as typed, but TransactionDate changes only when it
                // parses under the current culture; unparseable text leaves the previous date on
                // the card entry.
                SetField(ref transactionDateString, value);
                if (DateTime.TryParse(value, out var date))
                {
                    TransactionDate = date;
                }
            }
        }
        public DateTime? TransactionDate
        {
            get => PaymentCartModel?.TransactionDate;

            set
            {
                if (PaymentCartModel != null)
                {
                    PaymentCartModel.TransactionDate = value;
                    OnPropertyChanged(nameof(TransactionDate));
                }
            }
        }

        public string InvoiceNumber
        {
            get => PaymentCartModel?.InvoiceNumber.ToString();
            set
            {
                if (PaymentCartModel != null)
                {
                    // Text that is not a whole number, including empty text, clears the invoice
                    // number instead of keeping the old one.
                    if (long.TryParse(value, out var result))
                    {
                        PaymentCartModel.InvoiceNumber = result;
                    }
                    else
                    {
                        PaymentCartModel.InvoiceNumber = null;
                    }

                    OnPropertyChanged(nameof(InvoiceNumber));
                }
            }
        }

        /// <summary>
        /// Re-raises change for the five sum values after outside code alters the payments; credit,
        /// the percentages and customer money are not included.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(CashSum));
            OnPropertyChanged(nameof(PrepaymentSum));
            OnPropertyChanged(nameof(AfterPaymentSum));
            OnPropertyChanged(nameof(CardSum));
            OnPropertyChanged(nameof(Remainder));
        }

        public void PreparePrepaymentPercents()
        {
            // Sets both percent fields from the current prepayment sum without raising change
            // notifications; a derived 40 gives an after-payment percent of 60, and since there is
            // no clamp here, unlike MovePercents, 120 gives -20.
            prepaymentPercents = CalcHelper.CalcPercentsFromSum(receipt.Sum, PrepaymentSum);
            afterPaymentPercents = 100M - prepaymentPercents;
        }

        private decimal GetPayment(PaymentType paymentType)
        {
            // A form with no entry counts as 0.
            var paymentModel = GetPaymentModel(paymentType);
            return paymentModel == null ? 0 : paymentModel.TotalSum;
        }

        private void RecalcRemainder()
        {
            // Requires a cash entry; the remainder arithmetic itself lives in
            // ReceiptPay.RecalcRemainder.
            var paymentModel = GetPaymentModel(PaymentType.Cash);
            paymentModel.RecalcRemainder();
            OnPropertyChanged(nameof(Remainder));
        }

        private void MoveRemainingSumToCash()
        {
            MoveSum(PaymentType.Cash);
            // GetCashToBeRounded comes from Core.Utils; any positive amount it returns is shifted
            // from cash to card after telling the user, so the total stays the same.
            decimal toBeRounded = CashSum.GetCashToBeRounded();
            if (toBeRounded > 0)
            {
                LANLARELMessageBox.ShowOK("Сума у полі \"Готівка, грн\" потребує заокруглення. Значення буде автоматично додано до безготівкової суми оплати");
                GetPaymentModel(PaymentType.Cash).TotalSum -= toBeRounded;
                GetPaymentModel(PaymentType.Card).TotalSum += toBeRounded;
                OnPropertyChanged(nameof(CardSum));

            }

            OnPropertyChanged(nameof(CashSum));
            RecalcRemainder();
        }

        private void MoveSum(PaymentType To)
        {
            // Sets the target form to receipt.Sum minus all other payments, floored at 0: Sum 100
            // with others of 30 and 20 gives 50, and others totalling 120 give 0. Every entry of
            // the target form is left out of the other sum, but only the first one is written.
            var anotherSum = receipt.Payments.Where(p => p.PaymentFormID != To).Sum(p => p.TotalSum);

            var model = GetPaymentModel(To);
            if (receipt.Sum > anotherSum)
            {
                model.TotalSum = receipt.Sum - anotherSum;
            }
            else
            {
                model.TotalSum = 0;
            }
        }

        private void MovePercents(ref decimal from, ref decimal to)
        {
            // Keeps the pair summing to 100, so a from of 30 gives a to of 70; a from at or above
            // 100 gives 0, and a negative from gives more than 100.
            if (from < 100)
            {
                to = 100M - from;
            }
            else
            {
                to = 0;
            }
        }

        private ReceiptPay GetPaymentModel(PaymentType paymentType)
        {
            // First entry of the form or null; the getters map null to 0, while the setters
            // require an entry.
            return receipt.Payments.FirstOrDefault(p => p.PaymentFormID == paymentType);
        }

        private bool HasPayment(PaymentType paymentType)
        {
            return receipt.Payments.Any(p => p.PaymentFormID == paymentType);
        }
    }
}
