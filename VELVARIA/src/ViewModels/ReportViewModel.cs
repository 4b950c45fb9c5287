/*
 * View model presenting an X or Z report for display and printing. It either wraps an existing
 * Report or builds a new one for a ReportType from MainHelper's current firm, register and opened
 * shift, filled by the report engine when a shift is open. Both of these constructors then call
 * PrepareForView, which splits rate summaries into sales and returns and pads the payment lists so
 * cash and card entries exist for each. Most properties project the model directly. TestMode and
 * BusinessUnitName look up the shift record, and only TestMode caches the result. Save inserts or
 * updates the model, GetCompleteViewModel reloads it, and Visualize shows it in a viewer dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.UtilityViewModels;
using VELVARIA.ViewModels.ReceiptViewModels;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.Core.DataAccess.Interfaces;
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess;

namespace VELVARIA.ViewModels
{
    public class ReportViewModel : ViewModelBase, IDocumentViewModel
    {
        public List<string> FooterStrings { get; } = new List<string>();
        public List<RateViewModel> SalesRates { get; set; } = new List<RateViewModel>();
        public List<RateViewModel> ReturnRates { get; set; } = new List<RateViewModel>();
        public List<ImageViewModel> Images { get; private set; } = new List<ImageViewModel>();

        private MainHelpers.MainHelper manager;
        private List<PaymentViewModel> salesPayments = new List<PaymentViewModel>();
        private List<PaymentViewModel> returnPayments = new List<PaymentViewModel>();
        private IReportEngine reportEngine;
        private bool hasSalesRates;
        private bool hasReturnRates;
        /// <summary>
        /// Cache for TestMode, where null means not yet known. A missing shift also yields null, so
        /// the lookup repeats on every read in that case.
        /// </summary>
        private bool? testMode;

        public ReportViewModel()
        {
            manager = MainHelpers.MainHelper.Instance;
            reportEngine = ServiceLocator.Get<IReportEngine>();
            // The other constructors chain here, so every instance shows in report mode and has
            // the engine and manager set.
            DisplayMode = DocumentDisplayMode.Report;
        }

        public ReportViewModel(Report report)
            : this()
        {
            Model = report;
            PrepareForView();
        }

        public ReportViewModel(ReportType type)
            : this()
        {
            // A missing current register passes null for the register model.
            Report report = new Report(type, manager.CurrentFirm, manager.CurrentCashRegister?.Model, manager.OpenedShift);
            // Without an opened shift the engine does not fill the report, and it keeps whatever
            // the Report constructor gave it.
            if (manager.OpenedShift != null)
                reportEngine.FillReport(manager.OpenedShift.ID, report);
            Model = report;
            PrepareForView();
        }

        /// <summary>
        /// Assigned only in the constructors. The parameterless constructor leaves it null, which
        /// PrepareForView checks for.
        /// </summary>
        private Report Model { get; }

        public Report Report => this.Model;
        public bool HasSalesRates
        {
            get => this.hasSalesRates;
            set => this.SetField(ref this.hasSalesRates, value, "HasSalesRates");
        }

        public bool HasReturnRates
        {
            get => this.hasReturnRates;
            set => this.SetField(ref this.hasReturnRates, value, "HasReturnRates");
        }
        public bool? TestMode
        {
            get
            {
                if (!testMode.HasValue)
                {
                    var shiftEngine = ServiceLocator.Get<IShiftEngine>();
                    Shift shift = shiftEngine.GetRecord(Model.ShiftId);
                    testMode = shift?.TestMode;
                }
                return testMode;
            }
        }
        public byte[] XML => Model.XML;
        public DocumentDisplayMode DisplayMode { get; private set; }
        public string IPNToDisplay
        {
            get
            {
                // A null Ipn makes the comparison false, and so does a whitespace-only one. Both
                // fall back to "ІД " plus Tin.
                if (Model.Ipn?.Trim().Length > 0)
                    return "ПН " + Model.Ipn;
                else
                    return "ІД " + Model.Tin;
            }
        }
        public string DiscountSum => string.Empty;
        public Guid ID => Model.ID;
        public string FirmName => Model.OrgName;
        public string EDRPOU => Model.Tin;
        public string ShopName => Model.PointName;
        public string ShopAddress => Model.PointAddr;
        public string CashierName => Model.AdditionalInfo.Cashier;
        public string IPN => Model.Ipn;
        public Guid ShiftID => Model.ShiftId;
        public string BusinessUnitName
        {
            get
            {
                // Queries the shift engine on every read. Nothing is cached here, unlike TestMode.
                Shift shift = ServiceLocator.Get<IShiftEngine>().GetRecord(ShiftID);
                if (shift != null)
                    return shift.BusinessUnitName;
                else
                    return string.Empty;
            }
        }
        public DateTime OrderDate => Model.OrderDate;
        public string CashRegisterName => "ПРРО № " + Model.CashDeskNum;
        public string CashRegisterFiscalNumber => Model.CashRegisterNum.ToString();
        public string Name
        {
            get
            {
                // Every type other than ZReport gets the X label.
                if (Model.Type != ReportType.ZReport)
                    return "X-ЗВІТ";
                else
                    return "Z-ЗВІТ";
            }
        }
        public string TypeName => Model.TypeName;
        public string OperationName
        {
            get
            {
                // A missing shift record leaves TestMode null, which counts as not a test.
                if (TestMode == true)
                    return TypeName + " (тестовий)";
                else
                    return TypeName;
            }
        }

        public bool IsShowAdditionalReportInfo
        {
            get
            {
                string showAdditionalReportInfo;
                bool isShow = false;

                // True only for a Z or X report whose SHOWREPORTADDITIONALINFO parameter exists
                // and parses as true. A missing parameter, or a value such as "yes" that
                // bool.TryParse rejects, gives false.
                if (!(this.IsZReport || this.IsXReport) || !(MainData.GetCrtParam(0, "SHOWREPORTADDITIONALINFO", out showAdditionalReportInfo) && bool.TryParse(showAdditionalReportInfo, out isShow) && isShow))
                    return false;

                return true;
            }
        }

        public bool IsShowSumCash
        {
            get
            {
                // Cash is shown separately only on an X report when the additional info block is
                // hidden.
                if (!this.IsShowAdditionalReportInfo && Model.Type == ReportType.XReport)
                    return true;

                return false;
            }
        }

        public bool IsZReport => Model.Type == ReportType.ZReport;
        public bool IsXReport => Model.Type == ReportType.XReport;
        public ReportType Type => Model.Type;
        public DocumentStatus Status => Model.Status;
        public string FiscalNumber => Model.OrderTaxNum;
        public string Number => Model.OrderNum.ToString();
        public string Source => VELVARIA.Core.Utils.Extentsions.EnumExtension.GetDescription(Model.Source);
        public string ReceivedWith
        {
            get
            {
                string type = string.Empty;
                // Only a fiscalised report that was sent gets the tax-service label. Every other
                // case, including fiscalised but unsent, gets the register label.
                if (Model.Status == DocumentStatus.Fiscalised)
                {
                    if (Model.Sent)
                        type = "За даними ДПС";
                    else
                        type = "За даними ПРРО";
                }
                else
                {
                    type = "За даними ПРРО";
                }
                return type;
            }
        }
        /// <summary>
        /// A null AdditionalInfo turns each part into an empty string, giving just ", , ".
        /// </summary>
        public string FullBusinessUnitName => this.Model.AdditionalInfo?.PointName + ", " + this.Model.AdditionalInfo?.Tin + ", " + this.Model.AdditionalInfo?.PointAddr;

        public string Note
        {
            get => Model.Comment;
            set
            {
                Model.Comment = value;
                OnPropertyChanged("Note");
            }
        }
        public string Comment => string.Empty;
        public int SalesReceiptCount => Model.OrderCount;
        public int ReturnReceiptCount => Model.OrderExpCount;
        /// <summary>
        /// Null totals in the model display as 0.
        /// </summary>
        public decimal SalesSum => Model.SumReal ?? 0m;
        public decimal SalesRateSum => Model.TaxSumReal ?? 0m;
        public decimal ReturnSum => Model.SumRet ?? 0m;
        public decimal ReturnRateSum => Model.TaxSumRet ?? 0m;
        public decimal ServiceInputSum => Model.ServiceInput ?? 0;
        public decimal ServiceOutputSum => Model.ServiceOutput ?? 0;
        public decimal SumCash => Model.SumCash ?? 0;
        /// <summary>
        /// Non-negative per-shift values count as discounts and negative ones as extra charges, so
        /// SumExtraCharge is zero or below. For values 5, -2 and 3 this gives a discount of 8 and
        /// an extra charge of -2. Each property calls Store separately, and a null result from
        /// Store gives 0.
        /// </summary>
        public decimal SumDiscount => Store.GetDiscountSumByShift(this.ShiftID, this.OrderDate)?.Where(x => x.Value >= 0m)?.Sum() ?? 0m;
        public decimal SumExtraCharge => Store.GetDiscountSumByShift(this.ShiftID, this.OrderDate)?.Where(x => x.Value < 0m)?.Sum() ?? 0m;
        public long LocalNumber => Model.OrderNum;
        public decimal TotalTurnoverSales => DetermineTurnover(SalesRates);
        public decimal TotalTurnoverReturn => DetermineTurnover(ReturnRates);
        public decimal Sum => 0;
        public IEnumerable<PaymentViewModel> SalesPayments => salesPayments;
        public IEnumerable<PaymentViewModel> ReturnPayments => returnPayments;
        public string ReceiptType
        {
            get
            {
                if (this.IsZReport)
                {
                    // A Z report shows its fiscal number followed by the date in the culture's
                    // general long-time format.
                    return this.FiscalNumber + " " + this.OrderDate.ToString("G");
                }
                else if(this.IsXReport)
                {
                    return "СЛУЖБОВИЙ ЧЕК";
                }

                // Any type other than Z or X gets the literal text "Null".
                return "Null";
            }
        }
        public bool IsEmptyDoc => false;
        public string CustomText => string.Empty;

        public void PrepareForDisplay()
        {
            // Cleared first so that calling this again does not repeat the footer lines.
            FooterStrings.Clear();
            if (IsZReport)
            {
                FooterStrings.Add("РЕГІСТРИ ДЕННИХ ПІДСУМКІВ ОБНУЛЕНІ");
                // A missing shift record leaves TestMode null, which counts as not a test.
                if (TestMode != true)
                    FooterStrings.Add("ФІСКАЛЬНИЙ ЗВІТНИЙ ЧЕК ДІЙСНИЙ");
                else
                    FooterStrings.Add("ТЕСТОВИЙ НЕФІСКАЛЬНИЙ ЗВІТНИЙ ЧЕК");
            }

            if (IsXReport)
            {
                FooterStrings.Add(OrderDate.ToString("G"));
            }
        }
        public void Save()
        {
            // Guid.Empty marks a model that has never been stored. Insert gives it a new ID first,
            // so a second Save on the same instance becomes an update.
            if (Model.ID != Guid.Empty)
                reportEngine.UpdateRecord(Model);
            else
            {
                Model.ID = Guid.NewGuid();
                // Without an open shift the report keeps the shift it already has.
                Model.ShiftId = manager.OpenedShift?.ID ?? Model.ShiftId;
                reportEngine.InsertRecord(Model);
            }
        }
        public IDocumentViewModel GetCompleteViewModel()
        {
            // Builds a fresh view model from the stored record, so the rates and payments are
            // rebuilt from what the engine returns.
            return new ReportViewModel(reportEngine.GetReportID(Model.ID));
        }
        public bool Visualize()
        {
            object ViewModel = new ReportViewerViewModel(this);
            string Title = TypeName;
            bool? dialogResult = ServiceLocator.Get<IWindowDialogService>().ShowDialog(Title, ViewModel);
            // A null dialog result counts as false, the same as an explicit false.
            return dialogResult == true;
        }
        /// <summary>
        /// Returns the larger of the VAT and excise turnovers, so a good taxed by both is counted
        /// once. Example: VAT 100 and excise 120 give 120; a tie returns the excise total.
        /// </summary>
        private decimal DetermineTurnover(List<RateViewModel> rates)
        {
            // Used for both the sales and the return list. Despite the names, the first variable
            // is the VAT total and the second is the excise total.
            decimal salesTotalTurnover = rates.Where(r => r.Type == RateType.VAT).Sum(s => s.Turnover);
            decimal returnTotalNetSales = rates.Where(r => r.Type == RateType.ExciseTax).Sum(s => s.Turnover);
            if (returnTotalNetSales >= salesTotalTurnover)
                return returnTotalNetSales;
            return salesTotalTurnover;
        }
        private void PrepareForView()
        {
            if (Model == null)
                return;

            // Summaries with any other receipt type appear in neither list.
            var salesRates = Model.RateSummaries.Where(rs => rs.ReceiptType == LANLAREL.LANLARELCheckDocumentSubType.CheckGoods);
            var returnRates = Model.RateSummaries.Where(rs => rs.ReceiptType == LANLAREL.LANLARELCheckDocumentSubType.CheckReturn);
            // The lists are appended to, not cleared. This method runs once, from each of the two
            // model-carrying constructors.
            SalesRates.AddRange(RateViewModel.GetRatesList(salesRates));
            // Set through SetField so that bound views receive the change notification.
            HasSalesRates = SalesRates.Count > 0;
            ReturnRates.AddRange(RateViewModel.GetRatesList(returnRates));
            HasReturnRates = ReturnRates.Count > 0;

            // correct receipt payments:
            // add payment types that not exist with zero sum
            List<(PaymentType, PaymentSubType?)> allTypes = new List<(PaymentType, PaymentSubType?)>()
            {
                 (PaymentType.Cash, null),
                 (PaymentType.Card, null),
            };
            // Runs the same steps for sales, then returns. Each pass copies that receipt type's
            // payments into its own list before padding and sorting it.
            foreach (LANLAREL.LANLARELCheckDocumentSubType documentType in new LANLAREL.LANLARELCheckDocumentSubType[] {
                LANLAREL.LANLARELCheckDocumentSubType.CheckGoods,
                LANLAREL.LANLARELCheckDocumentSubType.CheckReturn,
            })
            {
                List<PaymentViewModel> wrkPayments = this.Model.Payments.Where(p => p.ReceiptType == documentType).Select(p => new PaymentViewModel(p)).ToList();
                if (documentType == LANLAREL.LANLARELCheckDocumentSubType.CheckGoods)
                    this.salesPayments.AddRange(wrkPayments);
                else
                    this.returnPayments.AddRange(wrkPayments);

                foreach ((PaymentType, PaymentSubType?) paymentType in allTypes)
                {
                    // For example, sales with only a card payment keep that entry and gain a new
                    // cash entry built from ReceiptPay. The check uses CorrespondType, so the null
                    // subtype is passed along as part of the match.
                    if (!wrkPayments.Any(p => p.CorrespondType(paymentType.Item1, paymentType.Item2)))
                    {
                        ReceiptPay payment = new ReceiptPay(paymentType.Item1, paymentType.Item2, documentType);
                        if (documentType == LANLAREL.LANLARELCheckDocumentSubType.CheckGoods)
                            this.salesPayments.Add(new PaymentViewModel(payment));
                        else
                            this.returnPayments.Add(new PaymentViewModel(payment));
                    }
                }

                // Sorting happens after padding, so the added entries take their place according
                // to PaymentsReportComparer rather than sitting at the end.
                if (documentType == LANLAREL.LANLARELCheckDocumentSubType.CheckGoods)
                    this.salesPayments.Sort(new PaymentViewModel.PaymentsReportComparer());
                else
                    this.returnPayments.Sort(new PaymentViewModel.PaymentsReportComparer());
            }
        }
    }
}
