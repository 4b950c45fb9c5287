/*
 * View model that presents one Receipt to the cash-register UI and keeps the UI in step with it.
 * Each sale operation of the receipt gets a ReceiptPositionViewModel. Each such operation's
 * recalculation and removal events feed back into Model.RecalcSum and then RebindSum, which
 * re-announces every derived total. Every construction path calls InitServices first, because
 * saving, loading and status changes go through the receipt engine and service it resolves. Return
 * and after-payment receipts are built from a parent receipt, whose own positions are detached
 * from event handling. The payment-split properties choose between the whole discounted sum and
 * the stored paid or outstanding amounts, depending on PaymentOrder and the part-pay flag.
 */
using VELVARIA.Core.API;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Utils.Extentsions;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.Common;
using VELVARIA.ViewModels.ReceiptViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using VELVARIA.ViewModels.UtilityViewModels;
using System.Windows.Media.Imaging;
using VELVARIA.ViewModels.UtilityViewModels.Documents;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    /// <summary>
    /// Serves as the document, payable-document and cash-document view model for the same receipt.
    /// Most of its members read straight through to Model.
    /// </summary>
    public class ReceiptViewModel : ViewModelBase, IDocumentViewModel, IPayableDocumentViewModel, ICashDocumentViewModel
    {
        /// <summary>
        /// Used for upsert, update, delete and reload by ID of the Model record.
        /// </summary>
        private IReceiptEngine receiptEngine;
        /// <summary>
        /// Changes the receipt status, either with saving or only in memory, as chosen in
        /// SetStatus.
        /// </summary>
        private IReceiptService receiptservice;
        private IReceiptXMLGenerator generator;

        private IGoodsEngine goodsEngine;

        /// <summary>
        /// MainHelper singleton. Supplies the open shift for new receipts, the selected firm's
        /// contact details and the open-shift check.
        /// </summary>
        private MainHelper manager;
        private RROViewModel cashRegister;

        /// <summary>
        /// Written only by DetermineDisplayMode, through the DisplayMode setter so the change is
        /// announced.
        /// </summary>
        private DocumentDisplayMode displayMode;

        /// <summary>
        /// Cache for QRCode. It stays null until a fiscal number exists and is not rebuilt after
        /// that.
        /// </summary>
        private BitmapImage qrCode;

        /// <summary>
        /// Built once in each constructor from the same Model instance, after the positions and
        /// display mode are ready.
        /// </summary>
        private readonly ReceiptEditPaymentViewModel payment;

        /// <summary>
        /// Only one input of ReceiptEditEnabled; the getter also requires that no payments exist.
        /// </summary>
        private bool receiptEditEnabled = true;

        /// <summary>
        /// Null until TestMode first finds the receipt's shift. It also stays null while no shift
        /// record is found, so the lookup is repeated on each read.
        /// </summary>
        private bool? testMode;

        /// <summary>
        /// Wraps an existing receipt, for example one loaded from storage or cloned.
        /// </summary>
        public ReceiptViewModel(Receipt receipt)
        {
            InitServices();
            Model = receipt;



            // Each sale becomes a position, and this view model subscribes to that sale's recalc
            // and remove events.
            foreach (var sale in Model.Sales)
            {
                CreatPosition(sale);
            }

            // Default view over Positions, so every binding that uses this view shares one sort
            // and filter state.
            PositionsView = CollectionViewSource.GetDefaultView(Positions);

            // Once the receipt has payments, a general discount, a prepayment order, an
            // after-payment return or part-pay, excise stamps are frozen. Positions that need a
            // stamp but have none are only flagged as empty. All other positions have their stamps
            // made read-only, with the add button hidden.
            if ((Payments.Count() > 0 || HasGeneralDiscount || PaymentOrder == PaymentOrder.Prepayment || (PaymentOrder == PaymentOrder.Afterpayment && Model.DocSubType == LANLARELCheckDocumentSubType.CheckReturn) || IsPartPayReceipt))
            {
                foreach (var position in Positions)
                {
                    if (position.IsNeedToScanExciseStamp && position.ExciseStamps.Count() == 0)
                    {
                        position.IsEmptyExciseStamp = true;
                    }
                    else
                    {
                        position.ExciseStamps.ToList().ForEach(e => { e.IsReadonly = true; e.IsAddBtnVisible = false; });
                    }
                }
            }

            // Rates is filled here for loaded receipts. The empty-receipt constructor leaves it
            // empty until SetStatus reaches Fiscalised.
            PrepareRates();
            DetermineDisplayMode();
            payment = new ReceiptEditPaymentViewModel(Model);

            // The CanExecute predicate is the same test as GetDiscountEnabled and reads
            // PaymentOrder at evaluation time.
            GetDiscountCommand = new RelayCommand(x => PaymentOrder == PaymentOrder.Sales && EligibleForDiscount, GetDiscount);
        }
        /// <summary>
        /// Starts a new, empty receipt for the current user, with the next check number and the
        /// currently open shift.
        /// </summary>
        public ReceiptViewModel(LANLARELCheckDocumentType type, LANLARELCheckDocumentSubType subType)
        {
            InitServices();
            Model = new Receipt();
            Model.SubjectKeyID = LANLARELApi.CurrentUserSubjectKeyId;

            Model.DocType = type;
            Model.DocSubType = subType;
            Model.OrderDate = DateTime.Now;
            Model.Ordernum = LANLARELApi.GetNextCheckNum();
            // ShiftID stays null when no shift is open. TestMode and BusinessUnitName read
            // ShiftID.Value and throw InvalidOperationException in that state.
            Model.ShiftID = manager?.OpenedShift?.ID;

            // No positions exist yet, so the view starts empty and fills as positions are added.
            PositionsView = CollectionViewSource.GetDefaultView(Positions);

            DetermineDisplayMode();
            payment = new ReceiptEditPaymentViewModel(Model);

            GetDiscountCommand = new RelayCommand(x => PaymentOrder == PaymentOrder.Sales && EligibleForDiscount, GetDiscount);
        }
        /// <summary>
        /// Chains to the empty-receipt constructor and sets PaymentOrder only afterwards. The
        /// payment view model is therefore created before the order is set, while the discount
        /// command's predicate, which reads the order lazily, sees the new value.
        /// </summary>
        public ReceiptViewModel(LANLARELCheckDocumentType type, LANLARELCheckDocumentSubType subType, PaymentOrder paymentOrder)
            : this(type, subType)
        {
            Model.PaymentOrder = paymentOrder;
        }
        /// <summary>
        /// True or false is taken from the receipt's shift record and cached. Null means the shift
        /// record was not found.
        /// </summary>
        public bool? TestMode
        {
            get
            {
                if (!testMode.HasValue)
                {
                    var shift = ServiceLocator.Get<IShiftEngine>().GetRecord(Model.ShiftID.Value);
                    testMode = shift?.TestMode ?? null;
                }

                return testMode;
            }
        }

        /// <summary>
        /// Each firm property reads the firm currently selected in the main window, not data stored
        /// on the receipt.
        /// </summary>
        public string FirmTel => manager.MainWindowViewModel.FirmSelect.SelectedFirm.PhoneNumber;
        public bool HasFirmTel => !string.IsNullOrWhiteSpace(FirmTel);
        public string FirmEmail => manager.MainWindowViewModel.FirmSelect.SelectedFirm.Email;
        public bool HasFirmEmail => !string.IsNullOrWhiteSpace(FirmEmail);
        public string FirmSite => manager.MainWindowViewModel.FirmSelect.SelectedFirm.Site;
        public bool HasFirmSite => !string.IsNullOrWhiteSpace(FirmSite);
        public bool IsShowAdditionalReportInfo { get; }

        public bool ReceiptEnabled { get; set; } = true;

        bool showReceiptStartInfo = true;
        public bool ShowReceiptStartInfo
        {
            get { return showReceiptStartInfo; }
            set { SetField(ref showReceiptStartInfo, value, nameof(ShowReceiptStartInfo)); }
        }

        public ObservableCollection<ReceiptPositionViewModel> Positions { get; } = new ObservableCollection<ReceiptPositionViewModel>();
        public ObservableCollection<RateViewModel> Rates { get; private set; } = new ObservableCollection<RateViewModel>();
        public List<string> FooterStrings { get; } = new List<string>();

        /// <summary>
        /// True as soon as one position has neither a VAT letter nor an excise letter. It is false
        /// for an empty receipt and when the loop throws, with the exception logged.
        /// </summary>
        public bool NotVAT
        {
            get
            {
                try
                {
                    foreach (var item in Positions)
                        if (string.IsNullOrEmpty(item.VATLetter) && string.IsNullOrEmpty(item.ExciseLetter)) return true;
                }
                catch (Exception ex)
                { Logger.LogException(ex); };


                return false;
            }
        }
        /// <summary>
        /// Same condition as the CanExecute of GetDiscountCommand, exposed for bindings.
        /// </summary>
        public bool GetDiscountEnabled => PaymentOrder == PaymentOrder.Sales && EligibleForDiscount;
        /// <summary>
        /// Reads false once any payment is recorded, whatever the stored flag says. The setter
        /// raises a change only for the stored flag.
        /// </summary>
        public bool ReceiptEditEnabled
        {
            get
            {
                return receiptEditEnabled &&
                    Payments.Count() == 0;
            }
            set { SetField(ref receiptEditEnabled, value, nameof(ReceiptEditEnabled)); }
        }
        /// <summary>
        /// Looks up the shift record on every read and falls back to an empty string when none is
        /// found.
        /// </summary>
        public string BusinessUnitName
        {
            get
            {
                var s = ServiceLocator.Get<IShiftEngine>().GetRecord(Model.ShiftID.Value);
                if (s != null) return s.BusinessUnitName;
                else return string.Empty;
            }
        }

        /// <summary>
        /// Two-decimal formatting with the currency suffix, for example 12.5 becomes "12.50 грн".
        /// The decimal separator follows the current culture.
        /// </summary>
        public string TotalSumDisplay => $"{NominalSum:#0.00} грн";
        public string DiscountSumDisplay => "- " + $"{DiscountSum:#0.00} грн";
        public string SumToPayment => $"{SumWithDiscount:#0.00} грн";

        #region Fields SUBSTITUTION
        public Guid ID => Model.ID;
        public Receipt Model { get; }
        public string Number => Model.Ordernum.ToString();
        public string FiscalNumber => Model.FiscalNumber;
        public long LocalNumber => Model.Ordernum;
        public string OfflineControlNumber => Model.OfflineControlNumber;
        public bool IsBlocked => Model.IsBlocked;
        public ReceiptEditPaymentViewModel Payment => payment;

        public LANLARELCheckDocumentType Type => Model.DocType;
        public LANLARELCheckDocumentSubType SubType => Model.DocSubType;
        public string TypeName => Model.TypeName;
        /// <summary>
        /// TestMode != true covers both false and unknown (null), so only a confirmed test shift
        /// adds the test suffix.
        /// </summary>
        public string OperationName
        {
            get
            {
                if (TestMode != true)
                    return Model.OperationName;
                return Model.OperationName + " (тестовий)";
            }
        }
        /// <summary>
        /// Checks in order: an offline-error receipt gets no title, then a confirmed test shift
        /// gets a test title (return or sale), then service deposit or issue get the service title,
        /// and anything else gets the type name in upper case.
        /// </summary>
        public string ReceiptName
        {
            get
            {
                if (Status == DocumentStatus.OfflineErrorReceipt) return string.Empty;

                if (TestMode != null)
                {
                    if ((bool)TestMode)
                    {
                        if (SubType == LANLARELCheckDocumentSubType.CheckReturn)
                            return "ТЕСТОВИЙ НЕФІСКАЛЬНИЙ ЧЕК (ПОВЕРНЕННЯ)";
                        else return "ТЕСТОВИЙ НЕФІСКАЛЬНИЙ ЧЕК";
                    }                   
                }

                if ((SubType == LANLARELCheckDocumentSubType.ServiceDeposit) ||
                    (SubType == LANLARELCheckDocumentSubType.ServiceIssue))
                    return "СЛУЖБОВИЙ ЧЕК";

                return TypeName.ToUpper();
            }
        }
        /// <summary>
        /// Empty for any subtype other than the four listed cases.
        /// </summary>
        public string Name
        {
            get
            {
                var result = string.Empty;

                switch (this.SubType)
                {
                    case LANLARELCheckDocumentSubType.CheckGoods:
                    case LANLARELCheckDocumentSubType.CheckReturn:
                        result = "Чек №" + this.FiscalNumber;

                        break;
                    case LANLARELCheckDocumentSubType.ServiceDeposit:
                        result = "Службове внесення";

                        break;
                    case LANLARELCheckDocumentSubType.ServiceIssue:
                        result = "Службова видача";
                        break;
                }

                return result;
            }
        }
        public string Title => string.Empty;
        public DocumentStatus Status => Model.Status;
        public string StatusName => Model.StatusName;
        public PaymentStatus PaymentStatus => Model.PaymentStatus;
        public string PaymentName => Model.PaymentName;
        public string PaymentOrderName => Model.PaymentOrderName;
        /// <summary>
        /// A missing payment order maps to the PaymentOrder value 0.
        /// </summary>
        public PaymentOrder PaymentOrder => Model.PaymentOrder ?? 0;
        /// <summary>
        /// Set by FillParentInfo and used as a display-only copy of the source receipt.
        /// </summary>
        public ReceiptViewModel ParentReceipt { get; set; }
        public bool HasParent => Model.ParentReceiptID.HasValue;
        public bool HasSales => Positions.Count > 0;
        public ICollectionView PositionsView { get; }
        /// <summary>
        /// Builds a new sorted list of wrappers on every read, so each Count() call elsewhere
        /// rebuilds and re-sorts it.
        /// </summary>
        public IEnumerable<ReceiptViewModels.PaymentViewModel> Payments
        {
            get
            {
                var payments = new List<ReceiptViewModels.PaymentViewModel>();
                Model.Payments.ForEach(p => payments.Add(new ReceiptViewModels.PaymentViewModel(p, Model.DocSubType)));
                payments.Sort(new ReceiptViewModels.PaymentViewModel.PaymentsReceiptComparer());
                return payments;
            }
        }
        public string ShiftStatus
        {
            get
            {
                if (manager.CheckIfShiftOpened(Model.ShiftID)) return "Відкрита";
                else return "Закрита";
            }
        }
        public string Source => Model.Source.GetDescription();
        /// <summary>
        /// A receipt counts as online when it has no OflsID and its fiscal number contains no dot.
        /// For example "1234" reads "онлайн", while "12.34" or any receipt with an OflsID reads
        /// "офлайн". Offline-error receipts get an empty string.
        /// </summary>
        public string ProgramMode
        {
            get
            {
                if (Model.Status != DocumentStatus.OfflineErrorReceipt)
                {
                    if (Model.OflsID == null && !(Model.FiscalNumber?.Contains(".") ?? false)) return "онлайн";
                    return "офлайн";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// True when any sale has a general discount source or none at all. It is false for a
        /// receipt with no sales.
        /// </summary>
        public bool EligibleForDiscount => Model.Sales.Any(s => s.DiscountSource == DiscountSource.General || s.DiscountSource == null);
        public bool HasGeneralDiscount => Model.DiscountMethod.HasValue;
        public string CashierName => Model.AdditionalInfo?.Cashier;
        /// <summary>
        /// With no AdditionalInfo the label still shows, with the number left empty.
        /// </summary>
        public string CashRegisterName => $"ПРРО № {Model.AdditionalInfo?.CashDeskNum}";

        public long? CashRegisterLocalNumber => Model.AdditionalInfo?.CashDeskNum;
        public string CashRegisterFiscalNumber => Model.AdditionalInfo?.CashRegisterNum.ToString();
        /// <summary>
        /// Null parts of AdditionalInfo become empty text, so missing data yields just the comma
        /// separators.
        /// </summary>
        public string FullBusinessUnitName => Model.AdditionalInfo?.PointName + ", " + Model.AdditionalInfo?.Tin + ", " + Model.AdditionalInfo?.PointAddr;
        public DocumentDisplayMode DisplayMode
        {
            get { return displayMode; }
            private set { SetField(ref displayMode, value, nameof(DisplayMode)); }
        }
        /// <summary>
        /// Shows the tax number when it is present and not blank. A null Ipn makes the lifted
        /// comparison false, so the ID line with Tin is shown instead.
        /// </summary>
        public string IPNToDisplay
        {
            get
            {
                if (Model.AdditionalInfo?.Ipn?.Trim().Length > 0) return "ПН " + Model.AdditionalInfo?.Ipn;
                return "ІД " + Model.AdditionalInfo?.Tin;
            }
        }
        public string FirmName => Model.AdditionalInfo?.FirmName;
        public string EDRPOU => Model.AdditionalInfo?.Tin;
        public DateTime OrderDate => Model.OrderDate;
        public string IPN => Model.AdditionalInfo?.Ipn;
        public string ShopName => Model.AdditionalInfo?.PointName;
        public string ShopAddress => Model.AdditionalInfo?.PointAddr;
        public string InvoiceNumber => Model.CardPayment?.InvoiceNumber?.ToString();
        public bool ShowQRCode => Status != DocumentStatus.OfflineErrorReceipt;
        public bool ShowControlNumber => !string.IsNullOrEmpty(Model.OfflineControlNumber);
        /// <summary>
        /// Built on the first read after a fiscal number exists. RefreshAfterSending raises the
        /// QRCode change so that bindings pull it after fiscalisation.
        /// </summary>
        public BitmapImage QRCode
        {
            get
            {
                if (!String.IsNullOrEmpty(FiscalNumber) && qrCode == null)
                {
                    qrCode = MainData.FormQRCode(CashRegisterFiscalNumber, FiscalNumber, OrderDate, Sum, Model.ControlNumber);
                }
                return qrCode;
            }
        }
        
        /// <summary>
        /// Builds the query for the online receipt check. The control number goes first, as the mac
        /// parameter, and only when it is present. Date, time, fiscal id, sum and register number
        /// follow.
        /// </summary>
        public string GetReceiptLink()
        {
            string mac = Model.ControlNumber,
                date = OrderDate.Date.ToString("yyyyMMdd"),
                time = OrderDate.ToString("HH:mm:ss"),
                id = FiscalNumber, sum = Sum.Round2().ToString(),
                fn = CashRegisterFiscalNumber;

            // The sum uses a dot as separator whatever the culture, and trailing zero decimals are
            // dropped. For example "125,00" becomes "125.00" and then "125", "10.0" becomes "10",
            // and "125.50" is left unchanged.
            sum = sum.Replace(",", ".");
            if (sum.EndsWith(".00")) sum = sum.Replace(".00", "");
            if (sum.EndsWith(".0")) sum = sum.Replace(".0", "");

            string link1, link2;
            link1 = "https://cabinet.tax.gov.ua/cashregs/check?";
            link2 = "date=" + date + "&time=" + time + "&id=" + id + "&sm=" + sum + "&fn=" + fn;

            return link1 + (string.IsNullOrEmpty(mac) ? "" : "mac=" + mac + "&") + link2;
        }

        public decimal PrepaymentSourceSum => Model.Sales.Sum(s => s.PrepaymentSourceSum);
        public bool VisiblePawnshopPayCardBtn => Model.NominalSum > 0;
        public decimal NominalSum => Model.NominalSum;
        /// <summary>
        /// The unrounded total is preferred when the model stores one; otherwise the stored Sum is
        /// used.
        /// </summary>
        public decimal SumWithDiscount => Model.NonRoundSum ?? Model.Sum;

        /// <summary>
        /// Rounding is shown as a magnitude; HasRounding only asks whether it is non-zero.
        /// </summary>
        public decimal RoundSum => Math.Abs(Model.RoundSum ?? 0);
        public bool HasRemaindingSum => Payment.Remainder > 0;
        public bool HasRounding => RoundSum != 0;

        public DiscountType? DiscountMethod => Model.DiscountMethod;
        public decimal DiscountAmount => Model.Discount ?? 0;
        public string DiscountSum => Model.DiscountSum.UIStyleToD2();
        /// <summary>
        /// Flips the sign for display. A positive "5,00" is shown as "-5,00", an already negative
        /// "-5,00" loses its minus, and a zero "0,00" or "0.00" stays as it is.
        /// </summary>
        public string DiscountSumToDisplay
        {
            get
            {
                if (DiscountSum.Replace(",", ".") != "0.00" && !DiscountSum.Contains("-")) 
                    return "-" + DiscountSum;
                return DiscountSum.Replace("-", "");
            }
        }
        public string SumToDisplay => Model.Sum.UIStyleToD2();
        /// <summary>
        /// Money the customer handed over takes precedence. Without it, the cash part of the
        /// payment is shown.
        /// </summary>
        public decimal PayedCash
        {
            get
            {
                if (Payment.CustomerMoney > 0) return Payment.CustomerMoney;
                return Payment.CashSum;
            }
        }
        public bool HasDiscount => Model.DiscountSum.HasValue;
        public decimal CashRegisterSum => Model.SumOnCashRegister ?? 0;
        public bool Payed => PaymentStatus != PaymentStatus.Undefined;
        public bool PayedWithTerminal => Model.PayedWithTerminal;
        public decimal AlreadyPayed => Model.AlreadyPayed ?? 0;
        public decimal LeftToPay => Model.LeftToPay ?? 0;

        /// <summary>
        /// Outside part-pay this is Prepayment plus Afterpayment. For an Afterpayment order that is
        /// SumWithDiscount plus LeftToPay. Part-pay receipts instead show the discounted total of
        /// all sales.
        /// </summary>
        public decimal FullPricePrepayment
        {
            get
            {
                if (!IsPartPayReceipt) return Prepayment + Afterpayment;
                else return TotalSumWithDiscount;
            }
        }

        /// <summary>
        /// Outside part-pay, an Afterpayment order reports the whole discounted sum as already
        /// prepaid, and other orders report AlreadyPayed. For part-pay, the current PartPaySum
        /// counts only when this receipt is the prepayment step.
        /// </summary>
        public decimal Prepayment
        {
            get
            {
                if (!IsPartPayReceipt)
                {
                    return PaymentOrder == PaymentOrder.Afterpayment ? SumWithDiscount : AlreadyPayed;
                }
                else
                {
                    return PaymentOrder == PaymentOrder.PartPayPrepayment ? PartPaySum : AlreadyPayed;
                }
            }
        }

        /// <summary>
        /// Mirrors Prepayment. A Prepayment order reports the whole discounted sum here, and other
        /// orders report LeftToPay. Part-pay uses PartPaySum only for the after-payment step.
        /// </summary>
        public decimal Afterpayment
        {
            get
            {
                if (!IsPartPayReceipt)
                {
                    return PaymentOrder == PaymentOrder.Prepayment ? SumWithDiscount : LeftToPay;
                }
                else
                {
                    return PaymentOrder == PaymentOrder.PartPayAfterpayment ? PartPaySum : LeftToPay;
                }
            }
        }

        /// <summary>
        /// Non-zero only for a part-pay receipt whose order is PartPayPartial.
        /// </summary>
        public decimal PartialPayment
        {
            get
            {
                if (!IsPartPayReceipt)
                {
                    return 0;
                }
                else
                {
                    return PaymentOrder == PaymentOrder.PartPayPartial ? PartPaySum : 0;
                }
            }
        }

        public string PartPayOrdPrePayNum => Model.PartPayOrdPrePayNum;
        public string PartPayOrdPrePayNumToDisplay => "ФН чека передплати: " + PartPayOrdPrePayNum;
        public bool IsPartPayReceipt => Model.IsPartPayReceipt;
        public bool IsPartPayReceiptNoReturn => IsPartPayReceipt && Model.DocSubType != LANLARELCheckDocumentSubType.CheckReturn;
        public bool IsPartPayShowFN => !String.IsNullOrEmpty(PartPayOrdPrePayNum);
        /// <summary>
        /// The prepayment block is shown only for the prepayment part-pay type and only when the
        /// amount is positive.
        /// </summary>
        public bool IsShowPrepayment => PartPayType == PartPaymentType.PartPayPrepayment && Prepayment > 0;
        public bool IsShowPartialPayment => PartPayType == PartPaymentType.PartPayPartial;
        public bool IsShowAfterpayment => PartPayType == PartPaymentType.PartPayAfterpayment;
        public PartPaymentType PartPayType => Model.PartPayType;
        /// <summary>
        /// Includes rounding, for example a PartPaySum of 99.98 with RoundSum 0.02 gives 100.00.
        /// Either missing value counts as 0.
        /// </summary>
        public decimal PartPaySum => (Model.PartPaySum ?? 0) + (Model.RoundSum ?? 0);


        /// <summary>
        /// Sums the per-sale discounted amounts and returns 0 when the sale list is null.
        /// </summary>
        public decimal TotalSumWithDiscount => Model.Sales?.Select(x => x.SumWithDiscount)?.Sum() ?? 0;


        public decimal SummIssued => Model.PwnSumIssued ?? 0;
        public decimal SumReceived => Model.PwnSumReceived ?? 0;

        /// <summary>
        /// Each read creates a new collection, split by the Positive flag. HasIssued and
        /// HasReceived also build one just to count it.
        /// </summary>
        public ObservableCollection<ReceiptPositionViewModel> ReceivedPositions
        {
            get { return new ObservableCollection<ReceiptPositionViewModel>(Positions.Where(p => p.Positive).ToList()); }
        }
        public ObservableCollection<ReceiptPositionViewModel> IssuedPositions
        {
            get { return new ObservableCollection<ReceiptPositionViewModel>(Positions.Where(p => !p.Positive).ToList()); }
        }
        public bool HasIssued => IssuedPositions.Count > 0;
        public bool HasReceived => ReceivedPositions.Count > 0;
        /// <summary>
        /// When issued and received amounts are equal, the "received from client" text is shown.
        /// </summary>
        public string SummaryText => SummIssued > SumReceived ? "Видано клієнту" : "Одержано від клієнта";

        public string Note
        {
            get { return Model.Note; }
            set { Model.Note = value; OnPropertyChanged(nameof(Note)); }
        }
        /// <summary>
        /// Blank or whitespace input is stored as null, so HasComment stays false for it.
        /// </summary>
        public string Comment
        {
            get { return Model.Comment; }
            set
            {
                if (Model.Comment != value)
                {
                    if (string.IsNullOrWhiteSpace(value))
                        Model.Comment = null;
                    else
                        Model.Comment = value;

                    OnPropertyChanged(nameof(Comment));
                }
            }
        }
        public bool HasComment => !string.IsNullOrEmpty(Comment);
        /// <summary>
        /// The getter returns the magnitude while the setter stores the raw value, so storing -10
        /// reads back as 10.
        /// </summary>
        public decimal Sum
        {
            get { return Math.Abs(Model.Sum); }
            set { Model.Sum = value; }
        }
        /// <summary>
        /// Input is trimmed before storing, so null input throws.
        /// </summary>
        public string PrePayOrderNum
        {
            get { return Model.PrePayOrderNum; }
            set
            {
                Model.PrePayOrderNum = value.Trim();
                OnPropertyChanged(nameof(PrePayOrderNum));
            }

        }

        public byte[] Xml => Model.XMLBlob;
        public string ViewerName => this.Model.TypeName + " №" + this.FiscalNumber;
        public string ReceiptType => "СЛУЖБОВИЙ ЧЕК";

        public string UserName => Model.AdditionalInfo?.Cashier;

        /// <summary>
        /// The cash-document list shows the human-readable Name as the type column.
        /// </summary>
        object ICashDocumentViewModel.Type => this.Name;
        public string RROName => $"ПРРО №{Model.AdditionalInfo?.CashDeskNum}";

        /// <summary>
        /// Only fiscalised receipts (fixed text) and cancelled ones (model status text) get a
        /// label; all other statuses show empty text.
        /// </summary>
        public string CashDocumentStatus
        {
            get
            {
                switch (Status)
                {
                    case DocumentStatus.Fiscalised:
                        return "Зареєстрований";
                    case DocumentStatus.Canceled:
                        return StatusName;
                    default:
                        return "";
                }
            }
        }
        #endregion
        public bool IsEmptyDoc => false;
        public string CustomText => string.Empty;
        public event Action ReceiptPropertyChanged;
        public event Action SumChanged;
        public ICommand GetDiscountCommand { get; }

        /// <summary>
        /// Maps the cash-register document type to a check type and subtype pair, then uses the
        /// constructor that also sets the payment order.
        /// </summary>
        public static ReceiptViewModel CreateReceipt(CashRegisterDocType type, PaymentOrder paymentOrder)
        {
            var (cashRegType, subType) = DocTypeConverter.Convert(type);
            return new ReceiptViewModel(cashRegType, subType, paymentOrder);
        }

        public static ReceiptViewModel CreateReceipt(Receipt receipt)
        {
            return new ReceiptViewModel(receipt);
        }
        public List<ImageViewModel> Images
        {
            get;
            private set;
        } = new List<ImageViewModel>();
        /// <summary>
        /// Replaces the list with an empty one, passes this view model to
        /// ImageViewModel.CreateDefaultImages, then announces the change.
        /// </summary>
        public void RefreshImages()
        {
            Images = new List<ImageViewModel>();
            ImageViewModel.CreateDefaultImages(this);
            OnPropertyChanged(nameof(Images));
        }

        /// <summary>
        /// The model either adds a new operation or returns the existing one for this goods item.
        /// Only a new operation gets a position and event subscriptions. Totals are recalculated
        /// before RebindSum so bindings read fresh values. First() requires a position for unit.ID
        /// and throws otherwise.
        /// </summary>
        public ReceiptPositionViewModel AddToReceipt(Goods unit)
        {
            var ifExist = Model.AddToReceipt(unit, out bool isnew);
            if (isnew)
            {
                CreatPosition(ifExist);
            }
            Model.RecalcSum();
            RebindSum();

            var position = this.Positions.Where(p => p.GoodsID == unit.ID).First();
            if (position.IsNeedToScanExciseStamp)
                position.IsVisibleExciseStamps = true;
            position.UpdateView();

            return position;
        }

        /// <summary>
        /// Adds a position without subscribing to its events and without recalculating totals.
        /// </summary>
        public ReceiptPositionViewModel MoveToReceipt(Operation sale)
        {
            var position = new ReceiptPositionViewModel(Model.MoveToReceipt(sale));
            Positions.Add(position);
            return position;
        }

        /// <summary>
        /// Returns quietly when no sale holds this goods ID. The handlers are detached before the
        /// position is dropped, so the removed operation no longer triggers recalculation.
        /// </summary>
        public void RemoveFromReceipt(Guid unitID)
        {
            var unit = Model.Sales.Where(o => o.CurGood.ID == unitID).Select(o => o.CurGood).FirstOrDefault();
            var position = Positions.Where(u => u.GoodsID == unit?.ID).FirstOrDefault();

            if (position == null) return;

            Model.RemoveFromReceipt(position.Operation);
            position.Operation.PositionRecalced -= OnPostionRecalced;
            position.Operation.RemoveOperation -= Operation_RemoveOperation;
            Positions.Remove(position);
            Model.RecalcSum();
            RebindSum();
        }

        /// <summary>
        /// Copies each position's stamp text back onto its operation. Save and SetStatus run this
        /// first so that stored data carries the stamps typed in the UI. A failure is logged and
        /// the remaining positions are skipped.
        /// </summary>
        public void RefreshExiceStampsLst()
        {
            try
            {
                foreach (var position in Positions)
                {
                    position.Operation.ExciseStamps = position.ExciseStampStr;
                }
            }
            catch (Exception ex)
            { Logger.LogException(ex); }

        }

        public void Save()
        {
            RefreshExiceStampsLst();
            receiptEngine.UpsertRecord(Model);
        }

        public void UpdateModel()
        {
            receiptEngine.UpdateRecord(Model);
        }

        /// <summary>
        /// Deletes the stored record and reports true in every case.
        /// </summary>
        public bool Cancel()
        {
            bool result = true;
            receiptEngine.DeleteRecord(Model);
            return result;
        }
        /// <summary>
        /// Reloads the record by ID and wraps it in a fresh view model, rather than reusing this
        /// instance.
        /// </summary>
        public IDocumentViewModel GetCompleteViewModel()
        {
            var document = this.receiptEngine.GetRecord(ID);

            return new ReceiptViewModel(document);
        }

        /// <summary>
        /// The service is called only when the status actually changes. With persist false the
        /// status is changed without saving.
        /// </summary>
        public void SetStatus(DocumentStatus status, bool persist = true)
        {
            RefreshExiceStampsLst();

            if (status != Status)
            {
                if (persist)
                {
                    this.receiptservice.SetStatus(this.Model, status);

                }
                else
                {
                    receiptservice.SetStatusWihoutSave(this.Model, status);
                }
            }
            // Reaching Fiscalised rebuilds Rates for receipts that can have positions. An empty
            // property name tells bindings that every property changed, and this also covers the
            // Rates setter, which raises no change itself.
            if (status == DocumentStatus.Fiscalised)
            {
                if (Model.CanHavePositions) PrepareRates();
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// Replaces the Rates collection rather than updating it, and the private setter does not
        /// announce the change.
        /// </summary>
        public void PrepareRates()
        {
            var rates = Model.RateSummaries;
            this.Rates = new ObservableCollection<RateViewModel>(RateViewModel.GetRatesList(rates));
        }
        public void UpdatePaymentInfo()
        {
            payment.Refresh();
            OnPropertyChanged(nameof(Sum));
        }

        public void FillParentInfo(ReceiptViewModel receipt)
        {
            FillParentInfo(receipt.Model);
        }

        /// <summary>
        /// Building a full view model for the parent subscribes its positions to its own handlers.
        /// The loop undoes that, so edits to the shared operations do not recalculate the parent.
        /// </summary>
        private void FillParentInfo(Receipt receipt)
        {
            ParentReceipt = new ReceiptViewModel(receipt);
            // The parent view model is kept for display only, so it does not react to its
            // operations.
            foreach (var position in ParentReceipt.Positions)
            {
                position.Operation.PositionRecalced -= ParentReceipt.OnPostionRecalced;
                position.Operation.RemoveOperation -= ParentReceipt.Operation_RemoveOperation;
            }
            Model.FillFromParent(receipt);
        }

        public void FillPositionsFromReceipt(ReceiptViewModel receipt)
        {
            FillPositionsFromReceipt(receipt.Model);
        }

        /// <summary>
        /// Fills the return positions from receipt. If receipt is a payment, then fills all of the posirions. Used for return
        /// </summary>
        /// <param name="receipt">Original receipt</param>
        public void FillReturnPositionsFromReceipt(ReceiptViewModel receipt)
        {
            // The parent is recorded first. The current positions are then dropped and their
            // handlers detached before the sales are cleared, so that old operations do not
            // recalculate the new receipt.
            FillParentInfo(receipt.Model);

            Positions.Clear();

            foreach (var sale in Model.Sales)
            {
                sale.PositionRecalced -= OnPostionRecalced;
                sale.RemoveOperation -= Operation_RemoveOperation;
            }
            Model.Sales.Clear();
            Model.ResetSum();

            // Reuses the source receipt's own position view models, keeping their return selection
            // and comments. For a return receipt only positions marked active are taken, and any
            // other subtype takes every matching position.
            foreach (var sale in receipt.Model.Sales)
            {
                var q = receipt.Positions.FirstOrDefault(p => p.GoodsID == sale.GoodsID);
                if (q != null)
                {
                    if (q.IsActiveReturnPosition || this.Model.DocSubType != LANLARELCheckDocumentSubType.CheckReturn)
                    {
                        Model.MoveToReceipt(sale);
                        // The sale is looked up again after the move so that the position's
                        // comment can be copied onto the operation in this receipt.
                        var s = Model.Sales.FirstOrDefault(p => p.GoodsID == sale.GoodsID);
                        s.Comment = q.Comment;

                        // On prepayment and after-payment receipts the moved stamps become fully
                        // read-only, with both delete and add hidden.
                        if (PaymentOrder == PaymentOrder.Afterpayment || PaymentOrder == PaymentOrder.Prepayment)
                        {
                            q.ExciseStamps?.ToList().ForEach(e => { e.IsReadonly = true; e.IsDeleteBtnVisible = false; e.IsAddBtnVisible = false; });
                        }


                        Positions.Add(q);
                        q.Operation.PositionRecalced += OnPostionRecalced;
                        q.Operation.RemoveOperation += Operation_RemoveOperation;
                    }
                };
            }
            // A single recalculation and notification runs after all positions have been moved.
            Model.RecalcSum();
            RebindSum();
        }

        /// <summary>
        /// Same flow as FillReturnPositionsFromReceipt, but each sale gets a new position view
        /// model instead of sharing the source receipt's positions.
        /// </summary>
        private void FillPositionsFromReceipt(Receipt receipt)
        {

            FillParentInfo(receipt);

            Positions.Clear();

            foreach (var sale in Model.Sales)
            {
                sale.PositionRecalced -= OnPostionRecalced;
                sale.RemoveOperation -= Operation_RemoveOperation;
            }
            Model.Sales.Clear();
            Model.ResetSum();

            foreach (var sale in receipt.Sales)
            {
                var q = new ReceiptPositionViewModel(sale);
                if (q.IsActiveReturnPosition || this.Model.DocSubType != LANLARELCheckDocumentSubType.CheckReturn)
                {
                    Model.MoveToReceipt(sale);

                    if (PaymentOrder == PaymentOrder.Afterpayment || PaymentOrder == PaymentOrder.Prepayment)
                    {
                        q.ExciseStamps?.ToList().ForEach(e => 
                        { e.IsReadonly = true; e.IsDeleteBtnVisible = false; e.IsAddBtnVisible = false; });
                    }
                    Positions.Add(q);
                    q.Operation.PositionRecalced += OnPostionRecalced;
                    q.Operation.RemoveOperation += Operation_RemoveOperation;
                }
            }

            Model.RecalcSum();
            RebindSum();
        }

        /// <summary>
        /// Re-announces the values that change once the receipt is sent, including the QR code and
        /// the offline control number.
        /// </summary>
        public void RefreshAfterSending()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IsBlocked));
            OnPropertyChanged(nameof(QRCode));
            OnPropertyChanged(nameof(FiscalNumber));
            OnPropertyChanged(nameof(ProgramMode));
            OnPropertyChanged(nameof(OfflineControlNumber));
            OnPropertyChanged(nameof(ShowControlNumber));
            OnPropertyChanged(nameof(OrderDate));
        }

        /// <summary>
        /// Only a receipt still in preparation asks the user anything. A non-sales payment order
        /// offers cancellation, and a sales receipt asks whether to replace it. True means the
        /// caller may go on, after the current receipt has been deleted if one was in preparation.
        /// </summary>
        public bool Replace()
        {
            if (Status == DocumentStatus.Preparing)
            {
                if (PaymentOrder != PaymentOrder.Sales) return AskToCancel();
                else return AskToReplace();
            }
            return true;
        }

        public bool Visualize()
        {
            return true;
        }

        public void ShowQR()
        {
            ServiceLocator.Get<IWindowDialogService>().ShowDialog("QR", new ReceiptShowQRViewModel(this));
        }

        /// <summary>
        /// Clears the footer and adds a single line with the fiscal number and the order date in
        /// the general date format.
        /// </summary>
        public void PrepareForDisplay()
        {
            FooterStrings.Clear();
            FooterStrings.Add(this.FiscalNumber + " " + this.OrderDate.ToString("G"));
        }

        /// <summary>
        /// An amount of 0 clears both the method and the amount, so HasGeneralDiscount becomes
        /// false. The model then recalculates the general discount before the totals are
        /// re-announced.
        /// </summary>
        public void SetDiscount(DiscountType method, decimal amount)
        {
            if (amount == 0)
            {
                Model.DiscountMethod = null;
                Model.Discount = null;
            }
            else
            {
                Model.DiscountMethod = method;
                Model.Discount = amount; ;
            }
            Model.CalcGeneralDiscount();
            RebindSum();
        }

        /// <summary>
        /// Hands the split to the model. PrepareAfterPayment calls it with nothing left to pay and
        /// the whole prepaid sum as already paid.
        /// </summary>
        public void SetPrepayment(decimal leftToPay, decimal alreadyPayed)
        {
            Model.DividePrepayment(leftToPay, alreadyPayed);
        }

        public void ResetPrepayment()
        {
            Model.ResetPrepayment();
        }

        /// <summary>
        /// Clones the model and wraps it in a new view model, so the clone's positions and
        /// subscriptions are built fresh.
        /// </summary>
        public ReceiptViewModel CreateDeepClone()
        {
            var clone = SystemExtension.Clone(Model);
            return new ReceiptViewModel(clone);
        }


        /// <summary>
        /// Returns true when the caller may continue: either no position lacks a required stamp, or
        /// the user chose to continue despite a missing one.
        /// </summary>
        public bool CheckPositionsOnExciseStamp()
        {
            bool result = false;
            foreach (var position in Positions)
            {
                if (position.IsNeedToScanExciseStamp && position.IsExistsEmptyExciseStampField)
                {
                    result = true;
                    break;
                }
            }

            if (result)
            {
                var x = LANLARELMessageBox.ShowYesNo("Не заповнено поле\n\"Штрих-код марки\"", "",
                    "Продовжити", "Відмінити", System.Windows.MessageBoxImage.Question);
                if (x == System.Windows.MessageBoxResult.Yes) return true;
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Copies the prepayment order number, takes the prepaid receipt's positions with it as
        /// parent, and then marks its whole sum as already paid.
        /// </summary>
        public void PrepareAfterPayment(ReceiptViewModel prepayedReceipt)
        {
            PrePayOrderNum = prepayedReceipt.PrePayOrderNum;
            FillPositionsFromReceipt(prepayedReceipt);
            SetPrepayment(0, prepayedReceipt.Sum);
        }

        /// <summary>
        /// Stops if the user declines to continue with missing stamps or closes the discount dialog
        /// without confirming. Otherwise it saves, then locks or unlocks stamp editing according to
        /// whether a general discount now applies.
        /// </summary>
        void GetDiscount()
        {
            if (!CheckPositionsOnExciseStamp()) return;


            var r = ServiceLocator.Get<IWindowDialogService>().ShowDialog("", new ReceiptDiscountViewModel(this));
            if (r == false) { return; }

            Save();
            Positions.Where(p => p.IsNeedToScanExciseStamp)
                .ToList().ForEach(p =>
                {
                    p.ExciseStamps.ToList().ForEach(e =>
                    {
                        // A general discount freezes the stamps; clearing the discount makes them
                        // editable again.
                        e.IsReadonly = this.HasGeneralDiscount;
                        e.IsDeleteBtnVisible = !this.HasGeneralDiscount;
                        e.IsAddBtnVisible = !this.HasGeneralDiscount;
                    });
                });
            Positions.ToList().ForEach(p =>
           {
               p.UpdateView();
           });

            // ReceiptEnabled is a plain auto-property, so its change is raised by hand before the
            // listeners are notified.
            ReceiptEnabled = !HasGeneralDiscount;
            OnPropertyChanged(nameof(ReceiptEnabled));
            this.ReceiptPropertyChanged?.Invoke();
        }

        /// <summary>
        /// Handler for an operation's RemoveOperation event, which removes the position by goods
        /// ID.
        /// </summary>
        private void Operation_RemoveOperation(Guid UnitId)
        {
            RemoveFromReceipt(UnitId);
        }

        /// <summary>
        /// The dialog offers only OK. Any other result, such as closing the window, keeps the
        /// receipt and returns false.
        /// </summary>
        private bool AskToCancel()
        {
            var question = "Увага! Не завершено роботу з відкритим чеком";
            var answerYes = "Відмінити чек";
            var res = LANLARELMessageBox.ShowOK(question, string.Empty, answerYes);

            if (res == System.Windows.MessageBoxResult.OK)
            {
                Cancel();
                return true;
            }
            return false;
        }

        private bool AskToReplace()
        {
            var question = "Створення нового чеку призведе\nдо видалення поточного.\n\nСтворити новий чек?";
            var answerYes = "Створити";
            var answerNo = "Відмінити";
            var res = LANLARELMessageBox.ShowYesNo(question, string.Empty, answerYes, answerNo);

            if (res == System.Windows.MessageBoxResult.Yes)
            {
                Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Must follow every Model.RecalcSum so that bindings see new totals. SumChanged fires
        /// last, after all property notifications have been sent.
        /// </summary>
        public void RebindSum()
        {
            OnPropertyChanged(nameof(Sum));
            OnPropertyChanged(nameof(DiscountSum));
            OnPropertyChanged(nameof(DiscountSumToDisplay));
            OnPropertyChanged(nameof(NominalSum));
            OnPropertyChanged(nameof(AlreadyPayed));
            OnPropertyChanged(nameof(LeftToPay));
            OnPropertyChanged(nameof(FullPricePrepayment));
            OnPropertyChanged(nameof(Prepayment));
            OnPropertyChanged(nameof(Afterpayment));
            OnPropertyChanged(nameof(PartialPayment));
            OnPropertyChanged(nameof(PartPayOrdPrePayNum));
            OnPropertyChanged(nameof(PartPayOrdPrePayNumToDisplay));
            OnPropertyChanged(nameof(IsPartPayReceipt));
            OnPropertyChanged(nameof(IsPartPayShowFN));
            OnPropertyChanged(nameof(IsShowPrepayment));
            OnPropertyChanged(nameof(IsShowPartialPayment));
            OnPropertyChanged(nameof(IsShowAfterpayment));
            OnPropertyChanged(nameof(PartPayType));
            OnPropertyChanged(nameof(PartPaySum));
            OnPropertyChanged(nameof(TotalSumWithDiscount));
            OnPropertyChanged(nameof(SumToPayment));

            SumChanged?.Invoke();
        }

        #region Init
        /// <summary>
        /// Handler attached to each operation's PositionRecalced event, which keeps the receipt
        /// totals in step with position edits.
        /// </summary>
        private void OnPostionRecalced()
        {
            Model.RecalcSum();
            RebindSum();
        }

        /// <summary>
        /// Resolves the shared services and helpers. Every constructor calls it before touching
        /// Model or manager.
        /// </summary>
        private void InitServices()
        {
            receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            receiptservice = ServiceLocator.Get<IReceiptService>();
            generator = ServiceLocator.Get<IReceiptXMLGenerator>();
            manager = MainHelper.Instance;
            goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            cashRegister = manager.CurrentCashRegister;
        }

        /// <summary>
        /// Starts from Generic, so any type or subtype not listed keeps the generic layout.
        /// </summary>
        private void DetermineDisplayMode()
        {
            DisplayMode = DocumentDisplayMode.Generic;

            switch (Type)
            {
                case LANLARELCheckDocumentType.SaleGoods:
                    switch (SubType)
                    {
                        case LANLARELCheckDocumentSubType.CheckGoods:
                        case LANLARELCheckDocumentSubType.CheckReturn:
                            this.DisplayMode = DocumentDisplayMode.ReceiptSales;
                            break;
                        case LANLARELCheckDocumentSubType.ServiceDeposit:
                        case LANLARELCheckDocumentSubType.ServiceIssue:
                            this.DisplayMode = DocumentDisplayMode.ReceiptService;
                            break;
                    }
                    break;

            }
        }
        /// <summary>
        /// Creates a position, adds it to Positions and attaches both handlers. RemoveFromReceipt
        /// and the fill methods detach the same two handlers.
        /// </summary>
        private void CreatPosition(Operation operation)
        {
            var position = new ReceiptPositionViewModel(operation);
            this.Positions.Add(position);
            operation.PositionRecalced += OnPostionRecalced;
            position.Operation.RemoveOperation += Operation_RemoveOperation;
        }
        #endregion
    }
}
