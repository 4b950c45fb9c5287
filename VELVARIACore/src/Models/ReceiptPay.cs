/*
 * Holds one payment entry of a receipt or report: the payment form and subtype, the amount due,
 * the amount handed over with its change, and card terminal transaction details. The constructors
 * give each new instance a fresh GUID and set the amount and form, and optionally the subtype and
 * receipt type. Terminal data arrives through FillTerminalInfo, which copies matching JSON-named
 * members from a TerminalPaymentInfo, and PayedWithTerminal then reports whether any such data is
 * present. RemainderSum is stored rather than computed, so RecalcRemainder has to run after
 * TotalSum or ProvidedSum change. Members marked with both JsonIgnore and Ignore stay out of the
 * serialized JSON and the SQLite table.
 */
using Newtonsoft.Json;
using VELVARIA.LANLAREL;
using System;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Форма оплати
    /// </summary>
    public class ReceiptPay : ModelWithGUID
    {
        /// <summary>
        /// Leaves ID and every value at its default, so ID stays Guid.Empty until something assigns
        /// it.
        /// </summary>
        public ReceiptPay()
        {

        }

        /// <summary>
        /// Every other constructor chains here, so each of them gets a new GUID, while ReceiptID
        /// and ReportID stay null until the caller sets them.
        /// </summary>
        public ReceiptPay(decimal totalSum, PaymentType type)
        {
            ID = Guid.NewGuid();
            TotalSum = this.TotalSum = totalSum;
            PaymentFormID = type;
        }

        public ReceiptPay(decimal totalSum, PaymentType type, PaymentSubType subType)
            : this(totalSum, type)
        {
            PaymentSubTypeID = subType;
        }

        /// <summary>
        /// Creates a zero-amount payment tagged with the receipt kind, and TotalSum has to be set
        /// afterwards if a non-zero amount is needed.
        /// </summary>
        public ReceiptPay(
            PaymentType type,
            LANLARELCheckDocumentSubType receiptType)
            : this(0, type)
        {
            ReceiptType = receiptType;
        }

        /// <summary>
        /// Same as the previous constructor, but it also records a payment subtype, which may be
        /// null.
        /// </summary>
        public ReceiptPay(
            PaymentType type,
            PaymentSubType? paymentSubType,
            LANLARELCheckDocumentSubType receiptType)
            : this(0, type)
        {
            ReceiptType = receiptType;
            PaymentSubTypeID = paymentSubType;
        }

        #region Properties

        #region Const and Service Part

        /// <summary>
        /// ИД чека
        /// </summary>
        [JsonProperty("receiptid")]
        public Guid? ReceiptID { get; set; }

        /// <summary>
        /// ИД отчета
        /// </summary>
        [JsonProperty("reportid")]
        public Guid? ReportID { get; set; }

        /// <summary>
        /// Вид чека
        /// </summary>
        [JsonProperty("receipttype")]
        public LANLARELCheckDocumentSubType? ReceiptType { get; set; }

        /// <summary>
        /// Код формы оплаты
        /// </summary>
        [JsonProperty("paymentformid")]
        public PaymentType PaymentFormID { get; set; }

        /// <summary>
        /// Код типа формы оплаты
        /// </summary>
        [JsonProperty("paymentsubtypeid")]
        public PaymentSubType? PaymentSubTypeID { get; set; }

        /// <summary>
        /// When non-empty, this overrides the name derived in PaymentFormName, and it is kept out
        /// of both JSON and the table.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string PaymentFormAlterName { get; set; } = string.Empty;

        /// <summary>
        /// Источникная сумма оплаты в выбранной валюте
        /// </summary>
        [JsonProperty("totalsum")]
        public decimal TotalSum { get; set; }

        /// <summary>
        /// Предоставленная сумма (при оплате картой и возвратах УЕ)
        /// </summary>
        [JsonProperty("providedsum")]
        public decimal? ProvidedSum { get; set; }

        /// <summary>
        /// Сумма сдачи
        /// </summary>
        [JsonProperty("remaindersum")]
        public decimal? RemainderSum { get; set; }
        #endregion

        #region LANLAREL/Tessera part

        /// <summary>
        /// Идентификатор терминала
        /// </summary>
        [JsonProperty("terminalid")]
        public string TerminalID { get; set; }

        /// <summary>
        /// Код авторизации
        /// </summary>
        [JsonProperty("approvalcode")]
        public string ApprovalCode { get; set; }

        /// <summary>
        /// Номер транзакции
        /// </summary>
        [JsonProperty("rrn")]
        public string RRN { get; set; }

        /// <summary>
        /// Имя эмитента
        /// </summary>
        [JsonProperty("issuername")]
        public string IssuerName { get; set; }

        /// <summary>
        /// Маска карточки
        /// </summary>
        [JsonProperty("pan")]
        public string PAN { get; set; }

        /// <summary>
        /// Дата платежа, УДФС
        /// </summary>
        [JsonProperty("transactiondate")]
        public DateTime? TransactionDate { get; set; }

        #endregion

        #region Terminal extra part
        /// <summary>
        /// Признак проверки подписи
        /// </summary>
        [JsonProperty("signverif")]
        public int? SignVerif { get; set; }

        /// <summary>
        /// Название эквайера
        /// </summary>
        [JsonProperty("acquirename")]
        public string AcquireName { get; set; }

        /// <summary>
        /// Номер инвойса
        /// </summary>
        [JsonProperty("invoicenumber")]
        public long? InvoiceNumber { get; set; }

        /// <summary>
        /// RRN родительской транзакции
        /// </summary>
        [JsonProperty("parentrrn")]
        public string ParentRRN { get; set; }
        #endregion

        /// <summary>
        /// Kept only in memory, so it is neither serialized nor stored.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public DateTime ParentTransactionDate { get; set; }

        [JsonIgnore]
        [Ignore]
        public string PaymentFormName
        {
            get
            {
                string name = string.Empty;
                // A non-empty alternate name takes precedence over the label derived from
                // PaymentFormID.
                if (!string.IsNullOrEmpty(PaymentFormAlterName))
                    return PaymentFormAlterName;
                else
                {
                    // Payment types without a case here fall through and return the empty string.
                    switch (PaymentFormID)
                    {
                        case PaymentType.Cash:
                            name = "ГОТІВКОВА";
                            break;
                        case PaymentType.Card:
                            name = "БЕЗГОТІВКОВА";
                            break;
                        case PaymentType.PrePayment:
                            // The Certificate subtype gets its own label, and any other subtype,
                            // including null, is shown as prepayment.
                            name = PaymentSubTypeID switch
                            {
                                PaymentSubType.Certificate => "СЕРТИФІКАТ",
                                _ => "ПЕРЕДОПЛАТА",
                            };
                            break;
                        case PaymentType.Credit:
                            name = "КРЕДИТ";
                            break;
                        case PaymentType.AfterPayment:
                            name = "ПІСЛЯПЛАТА";
                            break;
                    }
                }

                return name;
            }
        }

        [JsonIgnore]
        [Ignore]
        public bool PayedWithTerminal
        {
            get
            {
                // True when at least one terminal field carries data: a non-blank string, a
                // transaction date other than DateTime.MinValue, or an invoice number. A null date
                // counts as MinValue. SignVerif and ParentRRN are not checked, so a payment with
                // only those set reports false.
                return !(string.IsNullOrWhiteSpace(AcquireName)
                    && string.IsNullOrWhiteSpace(RRN)
                    && string.IsNullOrWhiteSpace(PAN)
                    && string.IsNullOrWhiteSpace(TerminalID)
                    && string.IsNullOrWhiteSpace(ApprovalCode)
                    && string.IsNullOrWhiteSpace(IssuerName)
                    && (TransactionDate ?? DateTime.MinValue) == DateTime.MinValue
                    && InvoiceNumber == null);
            }
        }
        #endregion

        public void FillTerminalInfo(TerminalPaymentInfo info)
        {
            // Round-trips through JSON, so members of info land on properties here with the same
            // JSON names, while properties that info does not serialize keep their current values.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(info), this);
        }

        public void RecalcRemainder()
        {
            // Without a provided sum there is nothing to work from, so RemainderSum keeps its
            // previous value.
            if (!ProvidedSum.HasValue)
                return;

            // No change is given when nothing was handed over or the amount falls short, so a
            // total of 150 with 100 provided gives 0.
            if (ProvidedSum == 0
                || ProvidedSum < TotalSum)
            {
                RemainderSum = 0;
                return;
            }

            // Otherwise the change is the overpayment: 200 provided against 150 gives 50, and an
            // exact payment gives 0.
            RemainderSum = ProvidedSum - TotalSum;
        }
    }
}
