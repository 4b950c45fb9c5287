/*
 * Defines the request and response shapes for a command exchange, plus the check body, payment and
 * tax rows. Every request class derives from LANLARELCmd and passes a fixed command string to its
 * base constructor; callers then fill in the request's own properties. Responses and item types
 * are plain property bags, and Newtonsoft.Json's JsonIgnore keeps the computed registrar info out
 * of their JSON form. TransactionsRegistrarItem holds service state: it resolves IRroEngine from
 * ServiceLocator when it is constructed and raises events for its subscribers. Check rows carry
 * LANLARELMaxLength limits, which are declared here but not enforced here.
 */
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Base for all requests. Command carries the operation name that each subclass fixes through
    /// its constructor; the setter is public, so the value can still be replaced after
    /// construction.
    /// </summary>
    public class LANLARELCmd
    {
        public LANLARELCmd(string name)
        {
            this.Command = name;
        }
        public string Command { get; set; }
    }

    public class ExciseStampPos
    {
        public String Stamp { get; set; }
    }

    // ServerState Request

    class CmdServerStateReq : LANLARELCmd
    {
        /// <summary>
        /// Each request subclass follows this pattern: a parameterless constructor hands a fixed
        /// command string to the base, and the request's parameters are set afterwards as
        /// properties.
        /// </summary>
        public CmdServerStateReq()
            : base("ServerState")
        { }
    }

    public class CmdServerStateResp
    {
        public DateTime Timestamp { get; set; }
    }


    // Operators Request 

    class CmdOperatorsReq : LANLARELCmd
    {
        public CmdOperatorsReq()
            : base("Operators")
        { }
    }

    public class CmdOperatorItemResp
    {
        public Guid UID { get; set; }
        public string Tin { get; set; }

        public OperatorItem[] Operators { get; set; }
    }

    public class OperatorItem
    {
        public string SubjectKeyId { get; set; }
        public string RegNum { get; set; }
        public bool ChiefCashier { get; set; }
    }

    // Objects Request 

    class CmdObjectsReq : LANLARELCmd
    {
        public CmdObjectsReq()
            : base("Objects")
        { }
    }

    public class CmdObjectsResp
    {
        public string UID { get; set; }
        public TaxObjectItem[] TaxObjects { get; set; }
    }

    public class TaxObjectItem
    {
        public TaxObjectItem() { }
        /// <summary>
        /// Builds an item from a business unit and its firm: Entity, Address and Name come from bu,
        /// while OrgName, Tin and Ipn come from firm. TaxObjGuid, TaxObjId, ChiefCashier,
        /// SingleTax, ReceiptSetting and TransactionsRegistrars keep their defaults. Both arguments
        /// are dereferenced, so a null argument throws NullReferenceException.
        /// </summary>
        public TaxObjectItem(BusinessUnit bu, Firm firm)
        {
            this.Entity = bu.ID;
            this.Address = bu.Address;
            this.OrgName = firm.Name;
            this.Name = bu.Name;
            this.Tin = firm.EDRPOU;
            this.Ipn = firm.INN;
        }

        public string Address { get; set; }
        public long Entity { get; set; }
        public string TaxObjGuid { get; set; }
        public long TaxObjId { get; set; }
        public string OrgName { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// TinName formats this value. A null or blank Tin gives an empty string. An 8-character
        /// Tin such as "12345678" gives "ЄДРПОУ 12345678". Any other length, for example 10
        /// characters, gives "ДРФО " followed by the value.
        /// </summary>
        public string Tin { get; set; }
        public string Ipn { get; set; }

        /// <summary>
        /// Для отображения в соотв. столбцах. Для юр лица - ЕДРПОУ, для физ - ДРФО.
        /// </summary>
        public string TinName { get => string.IsNullOrWhiteSpace(this.Tin) ? string.Empty : this.Tin.Length == 8 ? $"ЄДРПОУ {this.Tin}" : $"ДРФО {this.Tin}"; }

        public bool ChiefCashier { get; set; }
        public bool SingleTax { get; set; }
        public MessangerSettingType ReceiptSetting { get; set; }
        public TransactionsRegistrarItem[] TransactionsRegistrars { get; set; }

        /// <summary>
        /// Shallow copy: the clone and the original share the same TransactionsRegistrars array, so
        /// changing an element through one is visible through the other.
        /// </summary>
        public TaxObjectItem Clone()
        {
            return this.MemberwiseClone() as TaxObjectItem;
        }
    }

    /// <summary>
    /// Each instance resolves IRroEngine from ServiceLocator in its field initializer. The engine
    /// must therefore be registered before any item is created, including items created during
    /// deserialization.
    /// </summary>
    public class TransactionsRegistrarItem : ICloneable
    {
        IRroEngine rroEngine = ServiceLocator.Get<IRroEngine>();

        /// <summary>
        /// Looked up again on every read rather than cached. A NumFiscal of zero or below returns
        /// null without touching the engine. JsonIgnore keeps the lookup out of serialization.
        /// </summary>
        [JsonIgnore]
        public Core.Models.Rro info => NumFiscal > 0 ? rroEngine.GetRecord(NumFiscal) : null;

        public event Action Recalculated;

        public event Action<long, Guid> ShiftClosed;

        /// <summary>
        /// Вызывает событие, оповещающее об обновлении списка регистраторов.
        /// </summary>
        public void RaiseRecaclulated()
        {
            Recalculated?.Invoke();
        }

        /// <summary>
        /// Fires ShiftClosed only for this registrar and only for a real shift. With NumFiscal
        /// 4000, a call with (4001, id) or (4000, Guid.Empty) returns silently, while (4000, id)
        /// with a non-empty id notifies subscribers.
        /// </summary>
        public void RaiseShiftClosed(long rroNumber, Guid shiftID)
        {
            if(rroNumber != NumFiscal || shiftID == Guid.Empty)
                return;

            ShiftClosed?.Invoke(rroNumber, shiftID);
        }

        /// <summary>
        /// MemberwiseClone also copies the delegate fields behind Recalculated and ShiftClosed and
        /// the rroEngine reference. The clone therefore starts with the same subscribers and the
        /// same engine.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public long NumFiscal { get; set; }
        public long NumLocal { get; set; }
        public string Name { get; set; }
        public bool Closed { get; set; }
    }

    // Cash Register State Request

    public class CmdCashRegisterStateReq : LANLARELCmd
    {
        /// <summary>
        /// The command string sent is "TransactionsRegistrarState", not the class name. Leave
        /// OfflineSessionId and OfflineSeed null when not in offline mode.
        /// </summary>
        public CmdCashRegisterStateReq()
            : base("TransactionsRegistrarState")
        { }

        public long NumFiscal { get; set; }

        /// <summary>
        /// Идентификатор автономной сессии, если работаем в автономном режиме
        /// </summary>
        public long? OfflineSessionId { get; set; }

        /// <summary>
        /// Начало автономной нумерации, если работаем в автономном режиме
        /// </summary>
        public long? OfflineSeed { get; set; }
    }

    /// <summary>
    /// State of one registrar. ShiftState, ZRepPresent and the local and offline numbering fields
    /// describe the current shift and where document numbering continues.
    /// </summary>
    public class CmdCashRegisterStateResp
    {
        //0 Closed | 1 Opened & ZReported (ожидается открытие новой смены) | 2 Opened & NOT ZReported (существует открытая смена)
        public ShiftState ShiftState { get; set; }
        public long ShiftId { get; set; }

        //признак наличия Z отчета в открытой смене
        public bool ZRepPresent { get; set; }
        public string Name { get; set; }
        public string SubjectKeyId { get; set; }

        /// <summary>
        /// FirstLocalNum and NextLocalNum bound the local document numbering. NextLocalNumForSend
        /// falls back to NextLocalNum when the server does not supply it, as its summary describes.
        /// </summary>
        public long FirstLocalNum { get; set; }
        public long NextLocalNum { get; set; }

        /// <summary>
        /// Kept as a string, unlike the long registrar numbers.
        /// </summary>
        public string LastFiscalNum { get; set; }

        public bool OfflineSupported { get; set; }
        public bool ChiefCashier { get; set; }

        /// <summary>
        /// Номер следующего к отправке чека. Необходимо к регистратуре с номером меньше, чем nextlocalnum, не указан nextlocalnumforsend, в то время как nextlocalnum указан. В таком случае, следующий номер к отправке = nextlocalnum.
        /// </summary>
        public long NextLocalNumForSend { get; set; }


        /// <summary>
        /// ID открытых автономных сессий
        /// </summary>
        public long? OfflineSessionId { get; set; }


        /// <summary>
        /// Начала автономных диапазонов номеров
        /// </summary>
        public long? OfflineSeed { get; set; }


        /// <summary>
        /// Номера, на которых системой было переведено в авт. режим
        /// </summary>
        public long? OfflineNextLocalNum { get; set; }

        /// <summary>
        /// Максимальная продолжительность автономного диапазона
        /// </summary>
        public int? OfflineSessionDuration { get; set; }

        /// <summary>
        /// Максимальная продолжительность отправки автономного диапазона
        /// </summary>
        public int? OfflineSessionsMonthlyDuration { get; set; }

        //Регистратор не привязан к объекту
        public TaxObjectItem[] taxObjectItems { get; set; }

        public bool Closed { get; set; }

        public bool Testing { get; set; }
    }

    // DocumentInfoByLocalNum request

    class CmdDocumentInfoByLocalNumReq : LANLARELCmd
    {
        public CmdDocumentInfoByLocalNumReq()
            : base("DocumentInfoByLocalNum")
        { }

        public long NumLocal { get; set; }
        public long NumFiscal { get; set; }
    }

    // Check request

    class CmdCheckByFiscalNumReq : LANLARELCmd
    {
        /// <summary>
        /// Any document class other than Check is sent as "ZRep". For example, passing Check gives
        /// Command "Check", and every other value gives "ZRep".
        /// </summary>
        public CmdCheckByFiscalNumReq(LANLARELDocumentClass documentClass)
            : base(documentClass == LANLARELDocumentClass.Check ? "Check" : "ZRep")
        { }

        /// <summary>
        /// The registrar is addressed by a long fiscal number, while the document's own NumFiscal
        /// is a string.
        /// </summary>
        public long RegistrarNumFiscal { get; set; }
        public string NumFiscal { get; set; }
        public bool Original { get; set; }
    }

    // CmdRROShiftsByPeriod request

    class CmdRROShiftsByPeriodReq : LANLARELCmd
    {
        public CmdRROShiftsByPeriodReq()
            : base("Shifts")
        { }

        public long NumFiscal { get; set; }
        /// <summary>
        /// From and To are sent as strings; their format is left to the caller.
        /// </summary>
        public string From { get; set; }
        public string To { get; set; }
    }

    /// <summary>
    /// One shift in a period listing. Every field is a string, including the opened and closed
    /// times, so callers parse them when needed.
    /// </summary>
    public class CmdShiftInfo
    {
        public string ShiftId { get; set; }
        public string OpenShiftFiscalNum { get; set; }
        public string Opened { get; set; }
        public string OpenName { get; set; }
        public string OpenSubjectKeyId { get; set; }
        public string Closed { get; set; }
        public string CloseName { get; set; }
        public string CloseSubjectKeyId { get; set; }
    }

    public class CmdRROShiftsByPeriodResp
    {
        public List<CmdShiftInfo> Shifts { get; set; }
    }

    // CmdDocumentsByShiftFiscalNum request

    class CmdDocumentsByShiftFiscalNumReq : LANLARELCmd
    {
        public CmdDocumentsByShiftFiscalNumReq()
            : base("Documents")
        { }

        public long NumFiscal { get; set; }
        /// <summary>
        /// ShiftId and OpenShiftFiscalNum identify the shift using the string values from
        /// CmdShiftInfo.
        /// </summary>
        public string ShiftId { get; set; }
        public string OpenShiftFiscalNum { get; set; }
    }

    public class CmdDocumentsInfo
    {
        public string NumFiscal { get; set; }
        public string NumLocal { get; set; }
        /// <summary>
        /// DocClass says whether the document is a check or a Z-report. CheckDocType refines the
        /// kind of check.
        /// </summary>
        public LANLARELDocumentClass DocClass { get; set; }
        public LANLARELCheckDocumentType CheckDocType { get; set; }
        public bool Revoked { get; set; }
        public bool Storned { get; set; }
    }

    public class CmdDocumentsByShiftFiscalNumResp
    {
        public List<CmdDocumentsInfo> Documents { get; set; }
    }


    // CmdDocumentInfoByLocalNum response

    public class CmdDocumentInfoByLocalNumResp
    {
        public string NumFiscal { get; set; }
        public LANLARELDocumentClass DocClass { get; set; }
        public LANLARELCheckDocumentType CheckDocType { get; set; }
        public bool Revoked { get; set; }
        public bool Storned { get; set; }
    }

    // LastShiftTotals request

    class CmdLastShiftTotalsReq : LANLARELCmd
    {
        public CmdLastShiftTotalsReq()
            : base("LastShiftTotals")
        { }

        public long NumFiscal { get; set; }
    }

    public class CmdLastShiftTotalsResp
    {
        public ShiftState ShiftState { get; set; }
        public bool ZRepPresent { get; set; }
        public ShiftTotals Totals { get; set; }

        public bool Testing { get; set; }

        public void ResetValues()
        {
            if (this.Totals == null)
                return;

            var subTypes = new ShiftTotalsOrderType[]
            {
                this.Totals.Real,
                this.Totals.Ret,
            };
        }
    }

    /// <summary>
    /// Real and Ret each hold a sum, an order count and per-payment-form and per-tax breakdowns.
    /// ServiceInput and ServiceOutput are kept separately. Amounts here are double, while the check
    /// row types use decimal.
    /// </summary>
    public class ShiftTotals
    {
        public ShiftTotalsOrderType Real { get; set; }
        public ShiftTotalsOrderType Ret { get; set; }

        public double ServiceInput { get; set; }
        public double ServiceOutput { get; set; }
    }

    public class ShiftTotalsOrderType
    {
        public double Sum { get; set; }
        public int OrdersCount { get; set; }
        public List<ShiftTotalsPayForm> PayForm { get; set; }
        public List<ShiftTotalsTax> Tax { get; set; }
    }

    public class ShiftTotalsPayForm
    {
        public String PayFormCode { get; set; }
        public String PayFormName { get; set; }
        public double Sum { get; set; }
    }

    public class ShiftTotalsTax
    {
        public Int32 Type { get; set; }
        public String Name { get; set; }

        public String Letter { get; set; }
        public double Prc { get; set; }
        public bool Sign { get; set; }
        public double Turnover { get; set; }
        public double SourceSum { get; set; }
        public double Sum { get; set; }
    }

    /// <summary>
    /// Both getters return fixed upper-case literals. This lets them match
    /// LANLARELCheckPay.PayFormName, which upper-cases PaymentForm.
    /// </summary>
    public static class PaymentForm
    {
        public static string Cash { get => "ГОТІВКОВА"; }
        public static string Card { get => "БЕЗГОТІВКОВА"; }
    }

    /// <summary>
    /// One check line. The LANLARELMaxLength values give the maximum length for each string field.
    /// </summary>
    public class LANLARELCheckBody
    {
        public int DBId { get; set; }
        public Guid ID { get; set; }

        [LANLARELMaxLength(64)]
        public string Code { get; set; }

        [LANLARELMaxLength(64)]
        public string BarCode { get; set; }

        [LANLARELMaxLength(15)]
        public string Uktzed { get; set; }

        [LANLARELMaxLength(15)]
        public string Dkpp { get; set; }

        [LANLARELMaxLength(128)]
        public string Name { get; set; }

        public string ExciseStamp { get; set; }

        [LANLARELMaxLength(5)]
        public string UnitCode { get; set; }

        [LANLARELMaxLength(64)]
        public string UnitName { get; set; }

        public decimal? Amount { get; set; }
        public decimal? Price { get; set; }

        [LANLARELMaxLength(1)]
        public string Letter { get; set; }
        [LANLARELMaxLength(1)]
        public string LetterExcise { get; set; }
        [LANLARELMaxLength(1)]
        public string LetterAdditionalLetter { get; set; }
        /// <summary>
        /// String concatenation turns null parts into empty strings. Letter "A", LetterExcise null
        /// and LetterAdditionalLetter "M" give "AM"; three nulls give "".
        /// </summary>
        public string Letters => this.Letter + this.LetterExcise + this.LetterAdditionalLetter;

        public decimal? Cost { get; set; }

        [LANLARELMaxLength(1)]
        public string TaxCode { get; set; }

        public decimal? TaxPrc { get; set; }

        [LANLARELMaxLength(1)]
        public string ExciseCode { get; set; }

        public decimal? ExcisePrc { get; set; }

        /// <summary>
        /// Null codes become empty strings, so TaxCode "A" with ExciseCode null gives "A".
        /// </summary>
        public string VisualTaxCode => (this.TaxCode ?? string.Empty) + (this.ExciseCode ?? string.Empty);

        public DiscountApplication? UsageType { get; set; }
        public DiscountType? DiscountType { get; set; }

        public decimal? Subtotal { get; set; }
        public int? DiscountNum { get; set; }
        public string DiscountTax { get; set; }
        public decimal? DiscountPercent { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? LeftToPay { get; set; }

        /// <summary>
        /// Null Cost or DiscountSum counts as 0. Cost 100.00 with DiscountSum 15.50 gives 84.50. A
        /// discount larger than the cost gives a negative value.
        /// </summary>
        public decimal PriceOut => (this.Cost ?? 0) - (this.DiscountSum ?? 0);

        public decimal? AlreadyPayed { get; set; }

        public decimal? PartPaySum { get; set; }

        public bool? PwnDir { get; set; }

        public string PayerPactNum { get; set; }

        public Guid GoodsID { get; set; }
        public Guid GoodsMainID { get; set; }
    }

    /// <summary>
    /// Only Sum goes through SetField, so among these properties only changes to Sum go to the
    /// change-notification helper in NotifyPropertyChangedUtils.
    /// </summary>
    public class LANLARELCheckPay: NotifyPropertyChangedUtils, IEquatable<LANLARELCheckPay>
    {
        decimal? _Sum;

        public int DBId { get; set; }

        [LANLARELMaxLength(64)]
        public string PaymentForm { get; set; }

        public decimal? Sum 
        {
            get => this._Sum;          
            set => this.SetField(ref this._Sum, value);
        }

        public int PayFormCode { get; set; }
        /// <summary>
        /// Null when PaymentForm is null. Otherwise it is the upper-cased PaymentForm, so "cash"
        /// becomes "CASH".
        /// </summary>
        public string PayFormName => PaymentForm?.ToUpper();

        public decimal? SumProvided { get; set; }

        public decimal? Remainder { get; set; }

        public string IssuerName { get; set; }

        public string AcquireName { get; set; }

        public string AcquireTransactionID { get; set; }

        public string DeviceID { get; set; }

        public string EPZDetails { get; set; }

        public string AuthCode { get; set; }

        public string PostTransNum { get; set; }

        public DateTime? PostTransDate { get; set; }

        /// <summary>
        /// True when any terminal field is non-blank or PostTransDate has a value. A payment with
        /// only PaymentForm and Sum filled gives false.
        /// </summary>
        public bool PayedWithTerminal =>
            !string.IsNullOrWhiteSpace(this.IssuerName) ||
            !string.IsNullOrWhiteSpace(this.AcquireName) ||
            !string.IsNullOrWhiteSpace(this.AcquireTransactionID) ||
            !string.IsNullOrWhiteSpace(this.DeviceID) ||
            !string.IsNullOrWhiteSpace(this.EPZDetails) ||
            !string.IsNullOrWhiteSpace(this.AuthCode) ||
            !string.IsNullOrWhiteSpace(this.PostTransNum) ||
            this.PostTransDate.HasValue;

        /// <summary>
        /// Returns Sum unchanged, whatever the payment form.
        /// </summary>
        public decimal? CardSum => this.Sum;

        /// <summary>
        /// Two payments are equal when their PaymentForm strings match exactly, using ordinal,
        /// case-sensitive string equality. Sum and the terminal details are ignored. This
        /// instance's PaymentForm must be non-null, because Equals is called on it.
        /// </summary>
        public bool Equals(LANLARELCheckPay other)
        {
            if (other == null)
                return false;

            return this.PaymentForm.Equals(other.PaymentForm);
        }
    }

    public class LANLARELCheckTax: IEquatable<LANLARELCheckTax>
    {
        public LANLARELCheckTax() { }

        /// <summary>
        /// Sets only Type; the tax code, rate and sums are filled in later.
        /// </summary>
        public LANLARELCheckTax(int rateType)
        {
            this.Type = rateType;
        }

        [LANLARELMaxLength(3)]
        public string TaxCode { get; set; }
        public decimal? TaxPrc { get; set; }
        public decimal? TaxSum { get; set; }
        public decimal? TurnOver { get; set; }
        public decimal? SourceSum { get; set; }

        public int Type { get; set; }

        [LANLARELMaxLength(64)]
        public string Name { get; set; }

        /// <summary>
        /// Read-only mirror of TaxCode, so setting TaxCode also sets Letter.
        /// </summary>
        [LANLARELMaxLength(1)]
        public string Letter => this.TaxCode;


        /// <summary>
        /// Taxes compare by TaxCode alone, with ordinal equality. This instance's TaxCode must be
        /// non-null, because Equals is called on it.
        /// </summary>
        public bool Equals(LANLARELCheckTax other)
        {
            if (other == null)
                return false;

            return this.TaxCode.Equals(other.TaxCode);
        }
    }    
}
