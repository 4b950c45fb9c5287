/*
 * Models a fiscal receipt that SQLite stores as a row and that is exchanged as JSON, together with
 * its sale lines, payments and tax summaries. Computed properties derive display labels,
 * payment-form shortcuts and part-payment views from the stored PaymentOrder, DocType, DocSubType
 * and Status. Recalculation runs from the lines upward. RecalcSum rebuilds Sum and DiscountSum
 * from Sales through AddSaleToSum and then calls RecalcPartPaySum. RecalcTotals rebuilds the rate
 * summaries with the VAT and excise calculators and then calls SumTaxes. Part-payment setup goes
 * through SetPartPaySum, which checks the prepayment receipt found by the receipt engine and then
 * spreads the remaining and already paid amounts over the lines with DividePrepayment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.Calculator.Rates;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Utils.Exceptions;
using VELVARIA.LANLAREL;
using VELVARIA.Core.Utils.Extentsions;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Sales, RateSummaries and Payments are marked Ignore, so they are not columns of the receipt
    /// row and reach this object through JSON or other code. All three lists start non-null, and
    /// many members below read them without a null check.
    /// </summary>
    public class Receipt : ModelWithGUID, ISyncModel
    {
        #region Public Properties

        /// <summary>
        /// Drives StatusName, OperationName and IsBlocked, and RevertReceipt sets PaymentStatus
        /// rather than this.
        /// </summary>
        [JsonProperty("status")]
        public DocumentStatus Status { get; set; }

        [JsonProperty("paymentstatus")]
        public PaymentStatus PaymentStatus { get; set; }

        [JsonProperty("doctype")]
        public LANLARELCheckDocumentType DocType { get; set; }

        [JsonProperty("docsubtype")]
        public LANLARELCheckDocumentSubType DocSubType { get; set; }

        [JsonProperty("shiftid")]
        public Guid? ShiftID { get; set; }

        [JsonProperty("orderdate")]
        public DateTime OrderDate { get; set; }

        /// <summary>
        /// On a part-pay receipt this same value is read and written through PartPaySum, so
        /// part-pay recalculation overwrites it.
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// Set by SetPayment and cleared by ResetSum. RecalcPartPaySum subtracts it from the lines'
        /// part-pay total.
        /// </summary>
        [JsonProperty("roundsum")]
        public decimal? RoundSum { get; set; }

        [JsonProperty("nonroundsum")]
        public decimal? NonRoundSum { get; set; }

        [JsonProperty("discountsum")]
        public decimal? DiscountSum { get; set; }

        [JsonProperty("vatsum")]
        public decimal? VATSum { get; set; }

        [JsonProperty("excisesum")]
        public decimal? ExciseSum { get; set; }

        [JsonProperty("additionaltaxsum")]
        public decimal? AdditionalTaxSum { get; set; }

        [JsonProperty("sumoncashregister")]
        public decimal? SumOnCashRegister { get; set; }

        /// <summary>
        /// Null means no general discount. CalcGeneralDiscount then only strips general discounts
        /// from the lines, and it sets this back to null when Discount is zero.
        /// </summary>
        [JsonProperty("discountmethod")]
        public DiscountType? DiscountMethod { get; set; }

        /// <summary>
        /// Read through .Value by CalcGeneralDiscount whenever DiscountMethod is set. With the
        /// Percent method it feeds the percent calculations. With any other method it is handed
        /// unchanged to each eligible line.
        /// </summary>
        [JsonProperty("discount")]
        public decimal? Discount { get; set; }

        [JsonProperty("fiscalnumber")]
        public string FiscalNumber { get; set; }

        /// <summary>
        /// Linked by FillFromParent, or by SetPartPaySum when a prepayment receipt is found.
        /// </summary>
        [JsonProperty("parentreceiptid")]
        public Guid? ParentReceiptID { get; set; }

        /// <summary>
        /// On a part-pay return receipt with a partial or afterpayment order, this also carries the
        /// prepayment receipt number through PartPayOrdPrePayNum.
        /// </summary>
        [JsonProperty("returnreason")]
        public string ReturnReason { get; set; }

        /// <summary>
        /// The property name and the storage names differ. Note is stored and serialized as
        /// Comment, and the Comment property below is stored as CommentDPS, so renaming either one
        /// needs care.
        /// </summary>
        [JsonProperty("comment")]
        [Column("Comment")]
        public string Note { get; set; }

        [JsonProperty("commentdps")]
        [Column("CommentDPS")]
        public string Comment { get; set; }

        [JsonProperty("qrcode")]
        public byte[] QRCode { get; set; }

        /// <summary>
        /// A non-empty blob on a receipt that is not Fiscalised makes IsBlocked true, and
        /// RevertReceipt then does nothing.
        /// </summary>
        [JsonProperty("xmlblob")]
        public byte[] XMLBlob { get; set; }

        /// <summary>
        /// OfflineControlNumber passes this, with the cash register number, to LANLARELApi when no
        /// ControlNumber is stored.
        /// </summary>
        [JsonProperty("ordernum")]
        public long Ordernum { get; set; }

        /// <summary>
        /// Having a value marks the receipt for an offline control number in OfflineControlNumber.
        /// A FiscalNumber containing a dot does the same.
        /// </summary>
        [JsonProperty("oflsid")]
        public long? OflsID { get; set; }

        /// <summary>
        /// StatusName uses this to label a Fiscalised receipt: true gives the registered label,
        /// false gives the same offline label as OfflineErrorReceipt.
        /// </summary>
        [JsonProperty("sent")]
        public bool Sent { get; set; }

        [JsonProperty("prepayordernum")]
        public string PrePayOrderNum { get; set; }

        [JsonProperty("source")]
        public DocumentSource Source { get; set; }

        /// <summary>
        /// The part-payment logic is keyed on this value: PartPayType, PartPayOrdPrePayNum,
        /// AddSaleToSum and FillFromParent all branch on it.
        /// </summary>
        [JsonProperty("paymentorder")]
        public PaymentOrder? PaymentOrder { get; set; }

        /// <summary>
        /// Maps the three part-pay PaymentOrder values to their PartPaymentType counterparts. Null
        /// or any other order gives None. The value is neither stored nor serialized, so it always
        /// follows PaymentOrder.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public PartPaymentType PartPayType
        {
            get
            {
                // Any exception is logged and treated as None instead of reaching the caller.
                try
                {
                    return PaymentOrder == Core.Models.PaymentOrder.PartPayPrepayment ?
                                             PartPaymentType.PartPayPrepayment :
                           PaymentOrder == Core.Models.PaymentOrder.PartPayPartial ?
                                                     PartPaymentType.PartPayPartial :
                           PaymentOrder == Core.Models.PaymentOrder.PartPayAfterpayment ?
                                                                      PartPaymentType.PartPayAfterpayment :
                                                                                                          PartPaymentType.None;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.GetBaseException()?.Message);
                    return PartPaymentType.None;
                }

            }
        }

        /// <summary>
        /// True only for PartPayPrepayment, PartPayPartial and PartPayAfterpayment orders.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsPartPayReceipt => PartPayType != PartPaymentType.None;

        /// <summary>
        /// Not a separate field: on a part-pay receipt it reads and writes Sum. On other receipts
        /// the getter returns null and the setter discards the value, so PaymentOrder must already
        /// be part-pay before an assignment has any effect.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public decimal? PartPaySum
        {
            get
            {
                return IsPartPayReceipt ? Sum : (decimal?)null;
            }
            set
            {
                if (IsPartPayReceipt)
                {
                    // Assigning null stores a Sum of 0.
                    this.Sum = value ?? 0;
                }
            }
        }

        /// <summary>
        /// Used only for partial and afterpayment orders. A return receipt keeps the prepayment
        /// number in ReturnReason, and any other sub type keeps it in ParentFiscalNumber. For other
        /// orders the getter returns null and the setter discards the value.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string PartPayOrdPrePayNum
        {
            get
            {
                if ((PaymentOrder == Core.Models.PaymentOrder.PartPayAfterpayment) ||
                    (PaymentOrder == Core.Models.PaymentOrder.PartPayPartial))
                {
                    return this.DocSubType == LANLARELCheckDocumentSubType.CheckReturn ? ReturnReason : ParentFiscalNumber;
                }

                return null;
            }
            set
            {
                if ((PaymentOrder == Core.Models.PaymentOrder.PartPayAfterpayment) ||
                    (PaymentOrder == Core.Models.PaymentOrder.PartPayPartial))
                {
                    if (this.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                    {
                        ReturnReason = value;
                    }
                    else
                    {
                        ParentFiscalNumber = value;
                    }
                }
            }
        }

        /// <summary>
        /// Receipt-level total. DividePrepayment sets it to the sum of the line values, or leaves
        /// it null when the split amount is not positive.
        /// </summary>
        [JsonProperty("lefttopay")]
        public decimal? LeftToPay { get; set; }

        /// <summary>
        /// Works like LeftToPay. SetPartPaySum assigns it, and the DividePrepayment call that
        /// follows replaces it.
        /// </summary>
        [JsonProperty("alreadypayed")]
        public decimal? AlreadyPayed { get; set; }

        /// <summary>
        /// RecalcSum clears both of these values and does not rebuild them.
        /// </summary>
        [JsonProperty("pwnsumissued")]
        public decimal? PwnSumIssued { get; set; }

        [JsonProperty("pwnsumreceived")]
        public decimal? PwnSumReceived { get; set; }

        /// <summary>
        /// Recomputed on each read from the lines' RawPriceWithDirection. An empty Sales list gives
        /// 0.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public decimal NominalSum => Sales.Sum(s => s.RawPriceWithDirection);

        /// <summary>
        /// Always null for receipts.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public DateTime? ArchiveDate => null;

        /// <summary>
        /// Not stored. It supplies CashRegisterNum to OfflineControlNumber and RroID to
        /// FillFromParent.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public DocumentAdditionalInfo AdditionalInfo { get; set; }

        /// <summary>
        /// On a non-return part-pay receipt with a partial or afterpayment order, this also carries
        /// the prepayment receipt number through PartPayOrdPrePayNum.
        /// </summary>
        [JsonProperty("parentfiscalnumber")]
        public string ParentFiscalNumber { get; set; }

        [JsonProperty("parentrrofiscalnumber")]
        public string ParentRROFiscalNumber { get; set; }

        [JsonProperty("controlnumber")]
        public string ControlNumber { get; set; }

        [JsonProperty("subjectkeyid")]
        public string SubjectKeyID { get; set; }

        [Ignore]
        [JsonIgnore]
        public bool TestMode { get; set; }

        [JsonIgnore]
        [Ignore]
        public LANLARELCheckDocumentSubType? ParentDocSubType { get; set; }

        /// <summary>
        /// A stored ControlNumber takes priority. Otherwise, when OflsID has a value or
        /// FiscalNumber contains a dot, LANLARELApi computes a number from Ordernum and the
        /// register number, using 0 when AdditionalInfo is missing. Only a non-empty result gets
        /// the label prefix. With neither source the empty string comes back.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string OfflineControlNumber
        {
            get
            {
                var result = String.Empty;
                if (!String.IsNullOrEmpty(ControlNumber))
                {
                    result = ControlNumber;
                }
                else if (OflsID.HasValue || (FiscalNumber?.Contains(".") ?? false))
                {
                    result = LANLARELApi.GetOfflControlNumber(this.Ordernum, AdditionalInfo?.CashRegisterNum ?? 0);
                }
                if (!String.IsNullOrEmpty(result))
                {
                    result = "Контрольне число: " + result;
                }
                return result;
            }
        }

        /// <summary>
        /// Unlisted statuses give the empty string.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string StatusName
        {
            get
            {
                switch (Status)
                {
                    case DocumentStatus.Preparing:
                        return "Готується";
                    case DocumentStatus.Fiscalised:
                        if (Sent)
                        {
                            return "Зареєстровано";
                        }
                        else
                        {
                            return "Присвоєно офлайн ФН";
                        }
                    case DocumentStatus.Fiscalising:
                        return "Реєструється";
                    case DocumentStatus.Canceled:
                        return "Анульовано";
                    case DocumentStatus.OfflineErrorReceipt:
                        return "Присвоєно офлайн ФН";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Null when PaymentOrder is null.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string PaymentOrderName
        {
            get
            {
                return PaymentOrder?.GetDescription();
            }
        }

        [Ignore]
        [JsonIgnore]
        public string PaymentName
        {
            get
            {
                return PaymentStatus.GetDescription();
            }
        }

        /// <summary>
        /// For SaleGoods, an unlisted sub type falls back to the plain fiscal receipt label.
        /// Unlisted document types give the empty string.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string TypeName
        {
            get
            {
                switch (DocType)
                {
                    case LANLARELCheckDocumentType.SaleGoods:
                        switch (DocSubType)
                        {
                            case LANLARELCheckDocumentSubType.CheckGoods:
                                return "Фіскальний чек";
                            case LANLARELCheckDocumentSubType.CheckReturn:
                                return "Видатковий чек";
                            case LANLARELCheckDocumentSubType.ServiceDeposit:
                                return "Службове внесення";
                            case LANLARELCheckDocumentSubType.ServiceIssue:
                                return "Службова видача";
                            case LANLARELCheckDocumentSubType.CheckStorno:
                                return "Чек сторнування";
                        }
                        return "Фіскальний чек";
                    case LANLARELCheckDocumentType.OpenShift:
                        return "Відкриття зміни";
                    case LANLARELCheckDocumentType.CloseShift:
                        return "Закриття зміни";
                    case LANLARELCheckDocumentType.OfflineBegin:
                        return "Початок офлайн сесії";
                    case LANLARELCheckDocumentType.OfflineEnd:
                        return "Завершення офлайн сесії";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Uses the same mapping as TypeName, but each SaleGoods label except storno gets a second
        /// line when Status is Canceled. The storno label ignores Status.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string OperationName
        {
            get
            {
                switch (DocType)
                {
                    case LANLARELCheckDocumentType.SaleGoods:
                        switch (DocSubType)
                        {
                            case LANLARELCheckDocumentSubType.CheckGoods:
                                return Status == DocumentStatus.Canceled ? "Фіскальний чек\n(сторновано)" : "Фіскальний чек";
                            case LANLARELCheckDocumentSubType.CheckReturn:
                                return Status == DocumentStatus.Canceled ? "Видатковий чек\n(сторновано)" : "Видатковий чек";
                            case LANLARELCheckDocumentSubType.ServiceDeposit:
                                return Status == DocumentStatus.Canceled ? "Службове внесення\n(сторновано)" : "Службове внесення";
                            case LANLARELCheckDocumentSubType.ServiceIssue:
                                return Status == DocumentStatus.Canceled ? "Службова видача\n(сторновано)" : "Службова видача";
                            case LANLARELCheckDocumentSubType.CheckStorno:
                                return "Сторнування";
                        }
                        return Status == DocumentStatus.Canceled ? "Фіскальний чек\n(сторновано)" : "Фіскальний чек";
                    case LANLARELCheckDocumentType.OpenShift:
                        return "Відкриття зміни";
                    case LANLARELCheckDocumentType.CloseShift:
                        return "Закриття зміни";
                    case LANLARELCheckDocumentType.OfflineBegin:
                        return "Початок офлайн сесії";
                    case LANLARELCheckDocumentType.OfflineEnd:
                        return "Завершення офлайн сесії";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Only goods and return receipts of the SaleGoods type can carry lines. Service deposits,
        /// service issues and storno receipts cannot.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool CanHavePositions
        {
            get
            {
                return ((DocSubType == LANLARELCheckDocumentSubType.CheckGoods ||
                        DocSubType == LANLARELCheckDocumentSubType.CheckReturn) &&
                        DocType == LANLARELCheckDocumentType.SaleGoods);
            }
        }

        /// <summary>
        /// Goods, return and service receipts of the SaleGoods type qualify. A storno receipt does
        /// not.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsCanStornoReceipt
        {
            get
            {
                return ((DocSubType == LANLARELCheckDocumentSubType.CheckGoods ||
                        DocSubType == LANLARELCheckDocumentSubType.CheckReturn ||
                        DocSubType == LANLARELCheckDocumentSubType.ServiceDeposit ||
                        DocSubType == LANLARELCheckDocumentSubType.ServiceIssue) &&
                        DocType == LANLARELCheckDocumentType.SaleGoods);
            }
        }

        /// <summary>
        /// Checks only the sub type, not DocType.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsStorno => DocSubType == LANLARELCheckDocumentSubType.CheckStorno;

        [Ignore]
        [JsonIgnore]
        public bool IsSalesReceipt => (DocType == LANLARELCheckDocumentType.SaleGoods &&
                                       DocSubType == LANLARELCheckDocumentSubType.CheckGoods);

        /// <summary>
        /// Returns the first payment of this form, or null when there is none. The other payment
        /// shortcuts below follow the same pattern.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public ReceiptPay CashPayment => Payments.Where(p => p.PaymentFormID == PaymentType.Cash).FirstOrDefault();

        [Ignore]
        [JsonIgnore]
        public ReceiptPay CardPayment => Payments.Where(p => p.PaymentFormID == PaymentType.Card).FirstOrDefault();

        [Ignore]
        [JsonIgnore]
        public ReceiptPay PrePayment => Payments.Where(p => p.PaymentFormID == PaymentType.PrePayment).FirstOrDefault();

        [Ignore]
        [JsonIgnore]
        public bool? IsLeftPayedPrePayment { get; set; } = null;

        [Ignore]
        [JsonIgnore]
        public ReceiptPay CreditPayment => Payments.Where(p => p.PaymentFormID == PaymentType.Credit).FirstOrDefault();

        /// <summary>
        /// Serialized to JSON but not stored in the receipt row. The calculations below index and
        /// sum this list directly.
        /// </summary>
        [Ignore]
        [JsonProperty("sales")]
        public List<Operation> Sales { get; set; } = new List<Operation>();

        [Ignore]
        [JsonProperty("ratesummaries")]
        public List<ReceiptRate> RateSummaries { get; set; } = new List<ReceiptRate>();

        [Ignore]
        [JsonProperty("payments")]
        public List<ReceiptPay> Payments { get; set; } = new List<ReceiptPay>();

        /// <summary>
        /// Totals the current Sum of every line not under a manual discount. CalcGeneralDiscount
        /// uses it as the base for its percent calculations.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public decimal GeneralDiscountBaseSum => Sales.Where(s => s.DiscountSource != DiscountSource.Manual).Sum(s => s.Sum);

        /// <summary>
        /// A null XMLBlob makes the lifted comparison false, so only a receipt with actual XML
        /// content can be blocked.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool IsBlocked => (Status != DocumentStatus.Fiscalised && XMLBlob?.Length > 0);

        /// <summary>
        /// False when there is no card payment.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public bool PayedWithTerminal => (CardPayment?.PayedWithTerminal ?? false);

        #endregion

        #region Public Methods

        /// <summary>
        /// VATSum and ExciseSum stay null until RecalcTotals runs again. Payments must be set again
        /// afterwards, for example through SetPayment.
        /// </summary>
        public void ResetSum()
        {
            NonRoundSum = RoundSum = AdditionalTaxSum = ExciseSum = VATSum = null;
            Payments.Clear();
            RecalcSum();
        }

        /// <summary>
        /// Rebuilds Sum and DiscountSum from scratch by folding each line in through AddSaleToSum.
        /// With no lines, Sum is 0 and DiscountSum stays null. On a part-pay receipt the final Sum
        /// is the value RecalcPartPaySum assigns, because PartPaySum writes Sum.
        /// </summary>
        public void RecalcSum()
        {
            Sum = decimal.Zero;
            DiscountSum = PwnSumIssued = PwnSumReceived = null;

            if (Sales?.Any() ?? false)
            {
                foreach (var sale in Sales)
                {
                    AddSaleToSum(sale);
                }
            }

            RecalcPartPaySum();
        }

        /// <summary>
        /// The comment text comes from LANLARELApi, built from the part-pay type, sub type, already
        /// paid amount and remaining amount.
        /// </summary>
        public string PartPayComment => LANLARELApi.GetPartPayComment(this.PartPayType, this.DocSubType, this.AlreadyPayed, this.LeftToPay);

        /// <summary>
        /// Because PartPaySum writes Sum, this sets Sum on a part-pay receipt to the lines'
        /// part-pay sums less RoundSum. For example, lines of 60 and 40 with a RoundSum of 0.02
        /// give 99.98. On any other receipt the null assignment is discarded.
        /// </summary>
        public void RecalcPartPaySum()
        {            
            PartPaySum = IsPartPayReceipt ?
                         (Sales?.Select(x => x.PartPaySum).Sum() ?? 0) - (RoundSum ?? 0) :
                         (decimal?)null;
        }

        /// <summary>
        /// Each line is attached to this receipt and given the part-pay flag before the calculators
        /// run over Sales. The excise calculator instance is passed to the VAT calculator, and VAT
        /// summaries are added before excise ones.
        /// </summary>
        public void RecalcTotals()
        {
            AdditionalTaxSum = ExciseSum = VATSum = null;
            RateSummaries.Clear();
            var exciseCalculator = new ExciseCalculator();
            var vatCalculator = new VATCalculator(exciseCalculator);
            var ISpartPay = IsPartPayReceipt;
            foreach (var operation in Sales)
            {
                operation.SetCurentReceipt(this);
                operation.SetIsPartPayReceiptValue(ISpartPay);
            }

            RateSummaries.AddRange(vatCalculator.Calculate(Sales));
            RateSummaries.AddRange(exciseCalculator.Calculate(Sales));

            // The loop walks backward so that RemoveAt does not shift items it has not visited
            // yet. Zero-total payments are dropped while more than one payment remains. For
            // example, [0, 50, 0] becomes [50], and [0, 0] keeps one zero payment.
            SumTaxes();
            for (int i = Payments.Count - 1; i >= 0; i--)
            {
                if (Payments[i].TotalSum == decimal.Zero && Payments.Count > 1)
                {
                    Payments.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Spreads the receipt-level Discount over every line whose discount is not manual, then
        /// rebuilds the receipt totals. With no DiscountMethod it only strips general discounts
        /// from the lines. When a method is set, reading Discount.Value throws if Discount is null.
        /// </summary>
        public void CalcGeneralDiscount()
        {
            if (DiscountMethod == null)
            {
                if (Sales == null || Sales.Count < 1)
                {
                    return;
                }
                foreach (var s in Sales)
                {
                    if (s.DiscountSource == DiscountSource.General)
                    {
                        s.ResetDiscount();
                        s.RecalcSum();
                    }
                }
                return;
            }
            var gdmType = DiscountMethod.Value;

            var gdCount = Sales.Count(s => s.DiscountSource != DiscountSource.Manual);
            decimal gdSum = this.Discount.Value;
            decimal gdDiscount = default;

            // With no eligible lines it returns before changing anything, so neither the lines nor
            // Sum are recalculated.
            if (gdCount < 1)
            {
                return;
            }

            decimal discountPercent = default;

            // For the Percent method, a rounded and an unrounded value are both derived from
            // GeneralDiscountBaseSum and Discount. The rounded one is applied per line, and the
            // unrounded one is the fallback.
            if (gdmType == DiscountType.Percent)
            {
                gdDiscount = CalcHelper.CalcPercentsFromSumWithoutRounding(GeneralDiscountBaseSum, gdSum);
                discountPercent = CalcHelper.CalcPercentsFromSum(GeneralDiscountBaseSum, gdSum);
            }
            else
            {
                // For a non-percent method, the same value is handed to every eligible line.
                discountPercent = gdSum;
            }

            foreach (var s in Sales)
            {
                if (s.DiscountSource != DiscountSource.Manual)
                {
                    var discount = discountPercent;

                    // The line's previous discount is cleared and its sum recalculated first, so
                    // the percent is applied to the line sum without its old general discount.
                    if (gdmType == DiscountType.Percent)
                    {
                        s.ResetDiscount();
                        s.RecalcSum();

                        discount = CalcHelper.CalcSumFromPercents(s.Sum, discountPercent);

                        // A small line can round to a zero discount. When a non-zero discount was
                        // requested, the unrounded value is tried instead.
                        if (discount == 0 && gdSum > 0)
                        {
                            discount = CalcHelper.CalcSumFromPercents(s.Sum, gdDiscount);
                        }
                    }
                    else if (gdmType != DiscountType.Percent && gdSum == 0)
                    {
                        s.ResetDiscount();
                        s.RecalcSum();
                    }

                    // A zero Discount sets nothing, so the cleared lines stay undiscounted.
                    if (gdSum > 0)
                    {
                        s.SetDiscount(this.DiscountMethod.Value, DiscountSource.General, discount, true);
                    }

                    s.RecalcSum();
                }
            }


            // Per-line rounding can leave the lines' DiscountSum total off from Discount, and the
            // difference is put on the first general-discount line. For example, three lines at
            // 3.33 each total 9.99 against a Discount of 10, so the first line becomes 3.33 + 10 -
            // 9.99 = 3.34.
            if (gdmType == DiscountType.Percent)
            {
                var totalGeneralDiscount = Sales.Where(s => s.DiscountSource == DiscountSource.General).Sum(s => s.DiscountSum ?? 0);

                if (totalGeneralDiscount != gdSum)
                {
                    var gd = Sales.Where(s => s.DiscountSource == DiscountSource.General).FirstOrDefault();
                    var discount = (gd?.DiscountSum ?? 0) + gdSum - totalGeneralDiscount;

                    if (gdSum > 0)
                    {
                        gd?.SetDiscount(this.DiscountMethod.Value, DiscountSource.General, discount, false);
                    }

                    gd?.RecalcSum();
                }
            }

            // Clearing the method makes the next call take the strip-only path.
            if (gdSum == 0)
            {
                DiscountMethod = null;
            }
            RecalcSum();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Compares two receipts' lines regardless of order. Each line becomes a string of the
        /// goods search name, quantity, unit price and discount sum formatted to two decimals, and
        /// the string hash codes are summed per receipt. Goods are looked up through IGoodsEngine,
        /// and a missing good contributes an empty name. A null receipt, or any exception, yields
        /// false.
        /// </summary>
        private bool IsReceiptsPartPayPositionsEqual(Receipt otherReceipt)
        {
            var result = otherReceipt != null;
            try
            {
                if (result)
                {
                    long actualHash = 0;
                    long receiptHash = 0;
                    var goodsEngine = ServiceLocator.Get<IGoodsEngine>();

                    foreach (var op in otherReceipt.Sales)
                    {
                        if (op != null)
                        {
                            var good = goodsEngine.GetRecord(op.GoodsID ?? Guid.Empty);
                            actualHash += (good?.NameToSearch + " " + op.Quantity?.ToString("0.00") + " " + op.UnitPrice?.ToString("0.00") + " " + op.DiscountSum?.ToString("0.00")).GetHashCode();
                        }
                    }
                    foreach (var op in Sales)
                    {
                        if (op != null)
                        {
                            var good = goodsEngine.GetRecord(op.GoodsID ?? Guid.Empty);
                            receiptHash += (good?.NameToSearch + " " + op.Quantity?.ToString("0.00") + " " + op.UnitPrice?.ToString("0.00") + " " + op.DiscountSum?.ToString("0.00")).GetHashCode();
                        }
                    }

                    if (actualHash != receiptHash)
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// A prepayment carries no already paid amount and no prepayment receipt number.
        /// </summary>
        public bool SetPartPayPrepayment(decimal? prepaymentSum)
        {
            return SetPartPaySum(PartPaymentType.PartPayPrepayment, prepaymentSum, 0, null);
        }

        public bool SetPartPayPartial(decimal? partialSum, decimal? alreadyPayed, string PrepaymentReceiptFiscalNumber)
        {
            return SetPartPaySum(PartPaymentType.PartPayPartial, partialSum, alreadyPayed, PrepaymentReceiptFiscalNumber);
        }

        public bool SetPartPayAfterpayment(decimal? partialSum, decimal? alreadyPayed, string PrepaymentReceiptFiscalNumber)
        {
            return SetPartPaySum(PartPaymentType.PartPayAfterpayment, partialSum, alreadyPayed, PrepaymentReceiptFiscalNumber);
        }

        /// <summary>
        /// Non-prepayment types must refer to a prepayment receipt in the journal. A missing or
        /// cancelled prepayment receipt asks the user, and a refusal returns false. A receipt that
        /// is not a prepayment, or whose lines differ, throws with LANLARELApi.LastError set.
        /// </summary>
        public bool SetPartPaySum(PartPaymentType partPayType, decimal? partialSum, decimal? alreadyPayed, string PrepaymentReceiptFiscalNumber)
        {
            var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            if (partPayType != PartPaymentType.PartPayPrepayment)
            {
                // The prepayment receipt is looked up by its fiscal number together with the
                // current register's fiscal number, using 0 when no register is set.
                var prepaymentReceipt = receiptEngine.GetReceiptsByFiscalNumber(PrepaymentReceiptFiscalNumber, LANLARELApi.CurrentRegister?.RRO?.NumFiscal ?? 0);
                if (prepaymentReceipt == null)
                {
                    var msg = "Чек передплати з ФН " + PrepaymentReceiptFiscalNumber + " відсутній в Журналі операцій.\nПродовжити?";
                    // When the user declines, it returns false before any field of this receipt
                    // has changed. When the user goes on, the question and the answer are logged.
                    if (!LANLARELApi.QueryBoxCallback(msg, 64))
                    {
                        return false;
                    }

                    Logger.LogInfo(msg);
                    Logger.LogInfo("Користувач вирішив продовжити");
                }

                // A found receipt that is not a prepayment aborts with LastError set. A missing
                // receipt passes this check.
                if (prepaymentReceipt != null && prepaymentReceipt.PartPayType != PartPaymentType.PartPayPrepayment)
                {
                    LANLARELApi.LastError = "Чек з ФН " + PrepaymentReceiptFiscalNumber + " не є чеком передплати. Необхідно зазначити ФН чека передплати";
                    throw new Exception(LANLARELApi.LastError);
                }

                if (prepaymentReceipt?.Status == DocumentStatus.Canceled)
                {
                    var msg = "Чек з ФН " + PrepaymentReceiptFiscalNumber + " було сторновано.\nПродовжити?";
                    if (!LANLARELApi.QueryBoxCallback(msg, 64))
                    {
                        return false;
                    }

                    Logger.LogInfo(msg);
                    Logger.LogInfo("Користувач вирішив продовжити");
                }

                // Lines must match the prepayment receipt by the hash comparison. The message
                // names the afterpayment or partial kind.
                if (prepaymentReceipt != null && !IsReceiptsPartPayPositionsEqual(prepaymentReceipt))
                {
                    var PPName = partPayType == PartPaymentType.PartPayAfterpayment ? "остаточного розрахунку" : "чергової сплати";
                    LANLARELApi.LastError = "Чек " + PPName + " має містити товари, ціни та суми, які зазначені у чеку передплати з ФН " + PrepaymentReceiptFiscalNumber;
                    throw new Exception(LANLARELApi.LastError);
                }

                if (prepaymentReceipt != null)
                {
                    ParentReceiptID = prepaymentReceipt.ID;
                }
            }

            // PaymentOrder is assigned first so that the PartPaySum and PartPayOrdPrePayNum
            // setters that follow take effect.
            this.PaymentOrder = partPayType == PartPaymentType.PartPayPartial ? Core.Models.PaymentOrder.PartPayPartial :
                                partPayType == PartPaymentType.PartPayAfterpayment ? Core.Models.PaymentOrder.PartPayAfterpayment : Core.Models.PaymentOrder.PartPayPrepayment;
            // This writes Sum. The RecalcSum inside DividePrepayment then recomputes it from the
            // lines.
            PartPaySum = partialSum;
            PartPayOrdPrePayNum = PrepaymentReceiptFiscalNumber;
            AlreadyPayed = alreadyPayed;

            // On a Pawnshop document, lines whose PwnDir is false count negatively. Null or true
            // count positively, and so does every line on other document types.
            var total = Sales.Sum(q => q.SumWithDiscount * ((this.DocType == LANLARELCheckDocumentType.Pawnshop) && (q.PwnDir == false) ? -1 : 1));
            // For example, a total of 100 with a partial sum of 30 and 20 already paid leaves 50
            // to pay.
            var leftToPay = total - (partialSum ?? 0) - (alreadyPayed ?? 0);
            // This runs before the limit check below, so the lines and the receipt totals have
            // already changed when that check throws.
            DividePrepayment(leftToPay, alreadyPayed ?? 0);
            // For example, a total of 100 with a partial sum of 70 and 40 already paid gives 110,
            // which exceeds the total and throws with a message chosen by the part-pay type.
            if (((partialSum ?? 0) + (alreadyPayed ?? 0)) > total)
            {
                if (partPayType == PartPaymentType.PartPayPrepayment)
                {
                    LANLARELApi.LastError = "Сума передплати не може бути більшою за суму чеку";
                }
                else if (partPayType == PartPaymentType.PartPayPartial)
                {
                    LANLARELApi.LastError = "Сума часткової сплати, з урахуванням попередньої сплати, не може бути більшою за суму чеку";
                }
                else if (partPayType == PartPaymentType.PartPayAfterpayment)
                {
                    LANLARELApi.LastError = "Сума післяплати, з урахуванням попередньої сплати, не може бути більшою за суму чеку";
                }
                throw new Exception(LANLARELApi.LastError);
            }

            return true;
        }

        /// <summary>
        /// Both amounts are split across the lines by CalcHelper.PatritionSumAcrossDecimals, keyed
        /// on each line's PrepaymentSourceSum. The resulting arrays are indexed in step with Sales.
        /// The receipt totals become the sums of the line values only when the input is positive,
        /// and otherwise stay null. RecalcSum then rebuilds Sum.
        /// </summary>
        public void DividePrepayment(decimal leftToPay, decimal alreadyPayed)
        {
            LeftToPay = null;
            AlreadyPayed = null;

            var sourceSums = Sales.Select(s => s.PrepaymentSourceSum).ToArray();
            var arrLeftToPay = CalcHelper.PatritionSumAcrossDecimals(sourceSums, leftToPay);
            var arrAlreadyPayed = CalcHelper.PatritionSumAcrossDecimals(sourceSums, alreadyPayed);
            for (int i = 0; i < Sales.Count; i++)
            {
                Sales[i].SetPrepayment(arrLeftToPay[i], arrAlreadyPayed[i]);
            }
            if (leftToPay > 0)
            {
                LeftToPay = Sales.Sum(s => s.LeftToPay);
            }
            if (alreadyPayed > 0)
            {
                AlreadyPayed = Sales.Sum(s => s.AlreadyPayed);
            }

            RecalcSum();
        }

        /// <summary>
        /// Works like DividePrepayment, but first assigns PartPaySum. That assignment takes effect
        /// only on a part-pay receipt, and the RecalcSum at the end recomputes it from the lines.
        /// </summary>
        public void DividePartPayPrepayment(decimal partPaySum, decimal leftToPay, decimal alreadyPayed)
        {
            PartPaySum = partPaySum;
            LeftToPay = null;
            AlreadyPayed = null;

            var sourceSums = Sales.Select(s => s.PrepaymentSourceSum).ToArray();
            var arrLeftToPay = CalcHelper.PatritionSumAcrossDecimals(sourceSums, leftToPay);
            var arrAlreadyPayed = CalcHelper.PatritionSumAcrossDecimals(sourceSums, alreadyPayed);
            for (int i = 0; i < Sales.Count; i++)
            {
                Sales[i].SetPrepayment(arrLeftToPay[i], arrAlreadyPayed[i]);
            }
            if (leftToPay > 0)
            {
                LeftToPay = Sales.Sum(s => s.LeftToPay);
            }
            if (alreadyPayed > 0)
            {
                AlreadyPayed = Sales.Sum(s => s.AlreadyPayed);
            }

            RecalcSum();
        }

        /// <summary>
        /// Clears the per-line prepayment data and the receipt's prepayment fields, then rebuilds
        /// Sum.
        /// </summary>
        public void ResetPrepayment()
        {
            foreach (var s in Sales)
            {
                s.ResetPrepayment();
            }
            this.PrePayOrderNum = null;
            LeftToPay = null;
            AlreadyPayed = null;

            RecalcSum();
        }

        /// <summary>
        /// Returns the receipt to an unpaid state without general discounts. It does nothing when
        /// the receipt is blocked or has any card payment. Manual discounts on lines are kept.
        /// ResetSum clears the payments and the tax figures.
        /// </summary>
        public void RevertReceipt()
        {
            if (IsBlocked)
            {
                return;
            }

            if (Payments.Any(p => p.PaymentFormID == PaymentType.Card))
            {
                return;
            }

            this.PaymentStatus = Core.Models.PaymentStatus.Undefined;

            // The ToList copy lets ForEach run over a List even though Where yields a sequence.
            Sales.Where(s => s.DiscountSource == DiscountSource.General).ToList().ForEach(s =>
            {
                s.ResetDiscount();
                s.RecalcSum();
            });

            DiscountMethod = null;

            ResetSum();
        }

        /// <summary>
        /// A line for the same goods ID whose good status is not Canceled is incremented. Otherwise
        /// a new line is appended and isNew is set, but only when the goods price has at most two
        /// decimals after Normalize. A null unit throws ArgumentNullException. Totals are not
        /// recalculated here.
        /// </summary>
        public Operation AddToReceipt(Goods unit, out bool isNew)
        {
            isNew = false;

            if (unit == null)
            {
                throw new ArgumentNullException();
            }

            var operation = this.Sales.Where(_ => _.CurGood.ID == unit.ID && _.CurGood.Status != (int)DocumentStatus.Canceled).FirstOrDefault();
            if (operation == null)
            {
                var p = unit.Price;
                if(p.Sum.Normalize().NumberOfDecimals() > 2)
                {
                    throw new VELVARIAException($"Неможливо додати товар в чек з ціною продажу {p.Sum}. Необхідно змінити ціну в картці товару");
                }
                
                operation = new Operation(unit, Core.Models.DocType.Receipt, this.ID, true);

                this.Sales.Add(operation);
                isNew = true;
            }
            else
            {
                operation.Increment();
            }

            return operation;
        }

        /// <summary>
        /// The clone is bound to this receipt's ID. The line's LeftToPay and AlreadyPayed are added
        /// into the receipt totals, starting from 0 when a total is null. Sum is not recalculated
        /// here.
        /// </summary>
        public Operation MoveToReceipt(Operation sale)
        {
            var cloneSale = sale.CloneSale(this.ID);

            this.Sales.Add(cloneSale);

            if (sale.LeftToPay.HasValue)
            {
                this.LeftToPay = (this.LeftToPay ?? 0) + sale.LeftToPay;
            }
            if (sale.AlreadyPayed.HasValue)
            {
                this.AlreadyPayed = (this.AlreadyPayed ?? 0) + sale.AlreadyPayed;
            }
            return cloneSale;
        }

        /// <summary>
        /// Passing a line that is not in Sales leaves the list unchanged. Totals are not
        /// recalculated here.
        /// </summary>
        public void RemoveFromReceipt(Operation sale)
        {
            if (sale == null)
            {
                throw new ArgumentNullException();
            }

            this.Sales.Remove(sale);
        }

        /// <summary>
        /// Payments are replaced and not merged. Sum, RoundSum and NonRoundSum are taken from the
        /// PaymentInfo as given, not derived from Sales.
        /// </summary>
        public void SetPayment(PaymentInfo payment)
        {
            Payments.Clear();
            Payments.AddRange(payment.Payments);
            Sum = payment.Sum;
            RoundSum = payment.RoundedSum;
            NonRoundSum = payment.NonRoundedSum;
        }

        /// <summary>
        /// Groups the summaries by rate type and adds up each group. Types other than VAT and
        /// excise are ignored. A type with no summaries leaves its field unchanged, which is why
        /// RecalcTotals nulls both fields first.
        /// </summary>
        public void SumTaxes()
        {
            var taxes = RateSummaries.GroupBy(r => r.Rate.TypeID)
                                           .Select(s => new { TypeID = s.Key, Sum = s.Sum(r => r.Sum) });
            foreach (var tax in taxes)
            {
                if (tax.TypeID == RateType.VAT)
                {
                    VATSum = tax.Sum;
                }
                else if (tax.TypeID == RateType.ExciseTax)
                {
                    ExciseSum = tax.Sum;
                }
            }
        }

        /// <summary>
        /// Always copies the parent link fields, including the parent's RroID as a string when
        /// AdditionalInfo is present. A storno receipt stops after that step. Other receipts also
        /// inherit PrePayOrderNum and, unless their own order is afterpayment, partial or part-pay
        /// afterpayment, the parent's PaymentOrder.
        /// </summary>
        public void FillFromParent(Receipt parent)
        {
            ParentReceiptID = parent.ID;
            ParentFiscalNumber = parent.FiscalNumber;
            if (parent.AdditionalInfo != null)
            {
                ParentRROFiscalNumber = parent.AdditionalInfo.RroID.ToString();
            }

            if (this.DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
            {
                return;
            }

            this.PrePayOrderNum = parent.PrePayOrderNum;
            if ((this.PaymentOrder != Core.Models.PaymentOrder.Afterpayment) &&
                (this.PaymentOrder != Core.Models.PaymentOrder.PartPayAfterpayment) &&
                (this.PaymentOrder != Core.Models.PaymentOrder.PartPayPartial))
            {
                this.PaymentOrder = parent.PaymentOrder;
            }

            // PartPaySum here is the parent's Sum. It takes effect only if this receipt's
            // PaymentOrder is now part-pay.
            if (parent.IsPartPayReceipt)
            {
                PartPaySum = parent.PartPaySum;
                if (string.IsNullOrEmpty(PartPayOrdPrePayNum) &&
                    ((this.PaymentOrder == Core.Models.PaymentOrder.PartPayAfterpayment) ||
                     (this.PaymentOrder == Core.Models.PaymentOrder.PartPayPartial)))
                {
                    // A return receipt takes the parent's own prepayment number. Any other sub
                    // type points at the parent's fiscal number.
                    PartPayOrdPrePayNum = DocSubType == LANLARELCheckDocumentSubType.CheckReturn ? parent.PartPayOrdPrePayNum : parent.FiscalNumber;
                }

                LeftToPay = parent.LeftToPay;
                AlreadyPayed = parent.AlreadyPayed;
            }
        }

        /// <summary>
        /// PwnDir null or true adds the line and false subtracts it. For example, PriceOut values
        /// of 100 and 30, with the second line's PwnDir false, give a Sum of 70. DiscountSum starts
        /// from zero only when some line has a discount, so a receipt with no discounted lines
        /// keeps null.
        /// </summary>
        private void AddSaleToSum(Operation sale)
        {
            if (sale.PwnDir ?? true)//nil for not pawnshop operation type
            {
                Sum += sale.PriceOut ?? default;
            }
            else
            {
                Sum -= sale.PriceOut ?? default;
            }

            if (sale.DiscountSum != null)
            {
                if (DiscountSum == null)
                {
                    DiscountSum = decimal.Zero;
                }

                if (sale.PwnDir ?? true)
                {
                    DiscountSum = DiscountSum + sale.DiscountSum;
                }
                else
                {
                    DiscountSum = DiscountSum - sale.DiscountSum;
                }
            }

            // Because PartPaySum reads and writes Sum, this adds the line's part-pay sum on top of
            // the PriceOut just added. RecalcPartPaySum replaces the result after all lines are
            // folded in.
            if ((this.PaymentOrder == Core.Models.PaymentOrder.PartPayPrepayment) ||
                (this.PaymentOrder == Core.Models.PaymentOrder.PartPayPartial) ||
                (this.PaymentOrder == Core.Models.PaymentOrder.PartPayAfterpayment))
            {
                if (PartPaySum == null)
                {
                    PartPaySum = default;
                }
                PartPaySum = PartPaySum + sale.PartPaySum;
            }
        }
        #endregion
    }
}
