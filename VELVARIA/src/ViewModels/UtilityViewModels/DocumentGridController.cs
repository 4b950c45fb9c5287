/*
 * Drives a grid of receipts and reports. It keeps the full period list in AllDocumentsByPeriod and
 * narrows it through nine value filters into Records. It reorders Records when a sort button
 * changes, and opens, prints or stornos the selected document through dialogs and the receipt
 * facade. A filter change stores the new selection and rebuilds Records from the full list, so any
 * earlier sort order is lost until a sort button fires again. The grid ID passed to the
 * constructor picks the active column set, which GetCombinedRecord uses to join a row's visible
 * field values into one string for the base controller.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.Facades;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using static VELVARIA.Helpers.CustomControls.SortButton;
using VELVARIA.ViewModels.UtilityViewModels.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace VELVARIA.ViewModels.UtilityViewModels
{
   /// <summary>
   /// Actions offered for the grid's current record: Print opens the print dialog for it, and
   /// Storno asks for confirmation and then reverses the receipt through the receipt facade.
   /// </summary>
   public enum ImageAction
    {
        Print,
        Storno
    }
/// <summary>
/// T is constrained to IDocumentViewModel, but filtering and sorting build
/// List&lt;IDocumentViewModel&gt; and cast it back to IList&lt;T&gt; before assigning Records.
/// </summary>
public class DocumentGridController<T> : GridController<T> where T : IDocumentViewModel
{
        /// <summary>
        /// Full unfiltered set for the period; every filter pass starts from this list, so filling
        /// it alone does not change Records until OnFilterChanged runs.
        /// </summary>
        public List<IDocumentViewModel> AllDocumentsByPeriod { get; set; } = new List<IDocumentViewModel>();
        /// <summary>
        /// Each FilterBoxItem list holds the choices shown in a filter box, and its paired string
        /// list holds the current selection; a selection containing "Всі" lets every document
        /// through that stage.
        /// </summary>
        List<FilterBoxItem> fiscalNumbersFilter = new List<FilterBoxItem>();
        List<string> selectedFilterFiscalNumbers = new List<string>() { "Всі" };

        List<FilterBoxItem> fiscalNumbersRroFilter = new List<FilterBoxItem>();
        List<string> selectedFilterFiscalNumbersRro = new List<string>() { "Всі" };

        List<string> selectedCommentFilter = new List<string>() { "Всі" };
        List<FilterBoxItem> commentDPSFilter = new List<FilterBoxItem>();

        List<string> selectedDiscountFilter = new List<string>() { "Всі" };
        List<FilterBoxItem> discountsFilter = new List<FilterBoxItem>();

        List<string> selectedOperationsFilter = new List<string>() { "Всі" };
        List<FilterBoxItem> operationNamesFilter = new List<FilterBoxItem>();

        List<string> selectedLocalNumberFilter = new List<string>() { "Всі" };
        List<FilterBoxItem> localNumbersFilter = new List<FilterBoxItem>();

        List<string> selectedSumFilter = new List<string>() { "Всі" };
        List<FilterBoxItem> sumsFilter = new List<FilterBoxItem>();


        List<FilterBoxItem> cashierNamesFilter = new List<FilterBoxItem>();
        List<string> selectedFilterCashierNames = new List<string>() { "Всі" };

        List<FilterBoxItem> businessUnitsFilter = new List<FilterBoxItem>();
        List<string> selectedFilterBusinessUnits= new List<string>() { "Всі" };


        private readonly IReceiptFacade receiptFacade;
        private readonly IRroEngine rroEngine;
        private readonly IReceiptEngine receiptEngine;

        /// <summary>
        /// The command objects and the CombineRecordDelegate subscription are created once here, so
        /// every view bound to this controller shares them.
        /// </summary>
        public DocumentGridController(Action UpdateFilters, Action updateGrid, FilterType filterType, GridID gridID, LocalStorage storage) : base(UpdateFilters, updateGrid, filterType, gridID, storage)
        {
            rroEngine = ServiceLocator.Get<IRroEngine>();
            receiptEngine = ServiceLocator.Get<IReceiptEngine>();

            ViewDocumentCommand = new RelayCommand(ViewDocument);
            ImageExecuteCommand = new GenericCommand<ImageAction>(ImageExecute);
            OnFilterChangedCommand = new RelayCommand(OnFilterChanged);
            OnSortStateChangedCommand = new RelayCommand(OnSortStateChanged);
            ShowExportFormCommand = new RelayCommand(ShowExportForm);
            CombineRecordDelegate += GetCombinedRecord;
            receiptFacade = ServiceLocator.Get<IReceiptFacade>();



            // Only these three grid IDs assign a column set; any other ID leaves ColumnNames as
            // the base constructor left it, which in turn decides what GetCombinedRecord appends.
            switch (gridID)
            {

                case GridID.PostponedReceipts:
                    {
                        ColumnNames = postponeReceiptsColumns;
                        break;
                    }
                case GridID.ReceiptHistory:
                    {
                        ColumnNames = receiptHistoryColumns;
                        break;
                    }
                case GridID.Reports:
                    {
                        ColumnNames = reportsDayColumns;
                        break;
                    }
            }
        }


        public System.Windows.Input.ICommand OnSortStateChangedCommand { get; }
        /// <summary>
        /// Reorders the rows currently in Records by the column named in the SortOption; it does
        /// not re-apply filters, so only documents that passed the last filter pass are sorted.
        /// </summary>
        private void OnSortStateChanged(object p)
        {

            if( p is SortOption sortOption)
            {
                // Records is cast back to the list type produced by OnFilterChanged, which builds
                // a List<IDocumentViewModel> before assigning it.
                List<IDocumentViewModel> toUpdate = Records as List<IDocumentViewModel>;

                // A date-ascending pass always runs first, so WithoutSort and any unknown sort
                // name leave the rows in date order. Because LINQ OrderBy is stable, rows that tie
                // on the chosen column also stay in date order, for example two receipts with the
                // same cashier.
                toUpdate = toUpdate.OrderBy(g => g.OrderDate).ToList();
                // Cases match SortButton names from the view; the FilterBox names in
                // OnFilterChanged are a separate set, so renaming a button in XAML needs a
                // matching case here.
                switch (sortOption.Name)
                {
                    case "DateTimeSort":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.OrderDate).ToList() : toUpdate.OrderByDescending(g => g.OrderDate).ToList();
                        }
                        break;
                    case "SortCashier":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.CashierName).ToList() : toUpdate.OrderByDescending(g => g.CashierName).ToList();
                        }
                        break;
                    case "SortComment":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.Comment).ToList() : toUpdate.OrderByDescending(g => g.Comment).ToList();
                        }
                        break;
                    case "SortDiscount":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.DiscountSum).ToList() : toUpdate.OrderByDescending(g => g.DiscountSum).ToList();
                        }
                        break;
                    case "SortFiscalNumber":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.FiscalNumber).ToList() : toUpdate.OrderByDescending(g => g.FiscalNumber).ToList();
                        }
                        break;
                    case "SortFiscalNumberRro":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.CashRegisterFiscalNumber).ToList() : toUpdate.OrderByDescending(g => g.CashRegisterFiscalNumber).ToList();
                        }
                        break;
                    case "SortGO":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.BusinessUnitName).ToList() : toUpdate.OrderByDescending(g => g.BusinessUnitName).ToList();
                        }
                        break;
                    case "SortLocalNumber":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.LocalNumber).ToList() : toUpdate.OrderByDescending(g => g.LocalNumber).ToList();
                        }
                        break;
                    case "SortSum":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.Sum).ToList() : toUpdate.OrderByDescending(g => g.Sum).ToList();
                        }
                        break;
                    case "SortTypes":
                        {
                            if (sortOption.SortState == SortState.WithoutSort)
                                break;
                            toUpdate = sortOption.SortState == SortState.Ascending ? toUpdate.OrderBy(g => g.TypeName).ToList() : toUpdate.OrderByDescending(g => g.TypeName).ToList();
                        }
                        break;
                }
                // Assigning Records, rather than sorting in place, lets the base setter see a new
                // list instance.
                Records = (IList<T>)toUpdate;
            }
            
        }



        public System.Windows.Input.ICommand OnFilterChangedCommand { get; }
        /// <summary>
        /// Stores the selection from the filter box that raised the change, then rebuilds Records
        /// by passing AllDocumentsByPeriod through nine stages in a fixed order. Each stage feeds
        /// the next, so a document must match every active filter.
        /// </summary>
        protected void OnFilterChanged(object obj)
        {
            // Any other argument, including null, skips the selection update but still re-runs the
            // whole pipeline with the stored selections.
            if (obj is FilterBoxChange change)
            {
                // "FilterTypeName" updates the operations selection, which the fourth stage
                // compares with OperationName, not TypeName. A box name with no case here is
                // ignored.
                switch (change.FilterBox.Name)
                {
                    case "FilterBusinessUnit":
                        selectedFilterBusinessUnits = change.Changes;
                        break;
                    case "FilterFiscalNumber":
                        selectedFilterFiscalNumbers = change.Changes;
                        break;
                    case "FilterFiscalNumberRro":
                        selectedFilterFiscalNumbersRro = change.Changes;
                        break;
                    case "FilterCashierName":
                        selectedFilterCashierNames = change.Changes;
                        break;
                    case "FilterTypeName":
                        selectedOperationsFilter = change.Changes;
                        break;
                    case "FilterLocalNumber":
                        selectedLocalNumberFilter = change.Changes;
                        break;
                    case "FilterSums":
                        selectedSumFilter = change.Changes;
                        break;
                    case "FilterDiscount":
                        selectedDiscountFilter = change.Changes;
                        break;
                    case "FilterComment":
                        selectedCommentFilter = change.Changes;
                        break;

                }
            }
            // Every stage follows one pattern: a selection containing "Всі" copies the previous
            // list unchanged. Otherwise the documents matching each selected value are appended in
            // selection order. Selecting "B" then "A" groups B's documents before A's, and a value
            // listed twice adds its documents twice.
            List<IDocumentViewModel> stepFilterList1 = new List<IDocumentViewModel>();
            if (selectedFilterBusinessUnits.Contains("Всі"))
            {
                stepFilterList1.AddRange(AllDocumentsByPeriod);
            }
            else
            {
                selectedFilterBusinessUnits.ForEach(x =>
                {
                    stepFilterList1.AddRange(AllDocumentsByPeriod.Where(doc => doc.BusinessUnitName == x));
                });
            }

            List<IDocumentViewModel> stepFilterList2 = new List<IDocumentViewModel>();
            if (selectedFilterFiscalNumbers.Contains("Всі"))
            {
                stepFilterList2.AddRange(stepFilterList1);
            }
            else
            {
                selectedFilterFiscalNumbers.ForEach(x =>
                {
                    stepFilterList2.AddRange(stepFilterList1.Where(doc => doc.FiscalNumber == x));
                });
            }

            List<IDocumentViewModel> stepFilterList3 = new List<IDocumentViewModel>();
            if (selectedFilterCashierNames.Contains("Всі"))
            {
                stepFilterList3.AddRange(stepFilterList2);
            }
            else
            {
                selectedFilterCashierNames.ForEach(x =>
                {
                    stepFilterList3.AddRange(stepFilterList2.Where(doc => doc.CashierName == x));
                });
            }

            List<IDocumentViewModel> stepFilterList4 = new List<IDocumentViewModel>();
            if (selectedOperationsFilter.Contains("Всі"))
            {
                stepFilterList4.AddRange(stepFilterList3);
            }
            else
            {
                selectedOperationsFilter.ForEach(x =>
                {
                    stepFilterList4.AddRange(stepFilterList3.Where(doc => doc.OperationName == x));
                });
            }

            List<IDocumentViewModel> stepFilterList5 = new List<IDocumentViewModel>();
            if (selectedLocalNumberFilter.Contains("Всі"))
            {
                stepFilterList5.AddRange(stepFilterList4);
            }
            else
            {
                selectedLocalNumberFilter.ForEach(x =>
                {
                    // LocalNumber is compared through its default ToString, so filter item text
                    // must be built the same way to match.
                    stepFilterList5.AddRange(stepFilterList4.Where(doc => doc.LocalNumber.ToString() == x));
                });
            }

            List<IDocumentViewModel> stepFilterList6 = new List<IDocumentViewModel>();
            if (selectedSumFilter.Contains("Всі"))
            {
                stepFilterList6.AddRange(stepFilterList5);
            }
            else
            {
                selectedSumFilter.ForEach(x =>
                {
                    // The sum is formatted with "#0.00" in the current culture before an exact
                    // string comparison. 5 becomes "5.00" and 0.456 becomes "0.46", so the sums
                    // filter items must be produced with the same format and culture.
                    stepFilterList6.AddRange(stepFilterList5.Where(doc => String.Format("{0:#0.00}", doc.Sum) == x));
                });
            }

            List<IDocumentViewModel> stepFilterList7 = new List<IDocumentViewModel>();
            if (selectedDiscountFilter.Contains("Всі"))
            {
                stepFilterList7.AddRange(stepFilterList6);
            }
            else
            {
                selectedDiscountFilter.ForEach(x =>
                {
                    // Only ReceiptViewModel rows can pass an active discount filter. Reports and
                    // any other document types are dropped entirely once a discount value is
                    // selected.
                    stepFilterList7.AddRange(stepFilterList6.Where(doc=> doc is ReceiptViewModel).Where(doc => String.Format("{0:#0.00}", ((ReceiptViewModel)doc).DiscountSum) == x));
                });
            }

            List<IDocumentViewModel> stepFilterList8 = new List<IDocumentViewModel>();
            if (selectedCommentFilter.Contains("Всі"))
            {
                stepFilterList8.AddRange(stepFilterList7);
            }
            else
            {
                selectedCommentFilter.ForEach(x =>
                {
                    stepFilterList8.AddRange(stepFilterList7.Where(doc => doc.Comment == x));
                });
            }


            List<IDocumentViewModel> stepFilterList9 = new List<IDocumentViewModel>();
            if (selectedFilterFiscalNumbersRro.Contains("Всі"))
            {
                stepFilterList9.AddRange(stepFilterList8);
            }
            else
            {
                selectedFilterFiscalNumbersRro.ForEach(x =>
                {
                    stepFilterList9.AddRange(stepFilterList8.Where(doc => doc.CashRegisterFiscalNumber== x));
                });
            }
            
            // The result keeps the relative order of AllDocumentsByPeriod within each selected
            // value, not the order from the last sort.
            List<IDocumentViewModel> receiptsToDisplay = stepFilterList9;
            Records = (IList<T>)receiptsToDisplay;

        }

        /// <summary>
        /// Each filter-item property stores its list through the base SetField under its own
        /// property name, so the view bound to that name can pick up a replaced list.
        /// </summary>
        public List<FilterBoxItem> FiscalNumbersFilter
        {
            get => fiscalNumbersFilter;
            set => SetField(ref fiscalNumbersFilter, value, nameof(FiscalNumbersFilter));
        }
        public List<FilterBoxItem> FiscalNumbersRroFilter
        {
            get => fiscalNumbersRroFilter;
            set => SetField(ref fiscalNumbersRroFilter, value, nameof(FiscalNumbersRroFilter));
        }
        public List<FilterBoxItem> CommentDPSFilter
        {
            get => commentDPSFilter;
            set => SetField(ref commentDPSFilter, value, nameof(CommentDPSFilter));
        }
        public List<FilterBoxItem> DiscountsFilter
        {
            get => discountsFilter;
            set => SetField(ref discountsFilter, value, nameof(DiscountsFilter));
        }
        public List<FilterBoxItem> OperationNamesFilter
        {
            get => operationNamesFilter;
            set => SetField(ref operationNamesFilter, value, nameof(OperationNamesFilter));
        }
        public List<FilterBoxItem> LocalNumbersFilter
        {
            get => localNumbersFilter;
            set => SetField(ref localNumbersFilter, value, nameof(LocalNumbersFilter));
        }
        public List<FilterBoxItem> SumsFilter
        {
            get => sumsFilter;
            set => SetField(ref sumsFilter, value, nameof(SumsFilter));
        }
        public List<FilterBoxItem> CashierNamesFilter
        {
            get => cashierNamesFilter;
            set => SetField(ref cashierNamesFilter, value, nameof(CashierNamesFilter));
        }
        public List<FilterBoxItem> BusinessUnitsFilter
        {
            get => businessUnitsFilter;
            set => SetField(ref businessUnitsFilter, value, nameof(BusinessUnitsFilter));
        }


        public System.Windows.Input.ICommand ViewDocumentCommand { get; }
        /// <summary>
        /// Opens a dialog for a clicked document. Non-documents and some receipt kinds are ignored,
        /// reports open their own viewer, and everything else gets a print dialog.
        /// </summary>
        protected void ViewDocument(object param)
        {
            // The command parameter comes from the view and may be anything, so a non-document
            // click does nothing.
            if (!(param is IDocumentViewModel document))
            {
                return;
            }
            if (document is ReceiptViewModel rcpt)
            {
                ReceiptViewModel receipt = rcpt;
                // Receipts of these types, or with the AdditionalDeposit subtype, return before
                // any dialog is shown, so clicking them has no effect.
                if (receipt.Type == LANLAREL.LANLARELCheckDocumentType.CurrencyExchange || receipt.Type == LANLAREL.LANLARELCheckDocumentType.TransferFunds
                    || receipt.Type == LANLAREL.LANLARELCheckDocumentType.CashWithdrawal || receipt.Type == LANLAREL.LANLARELCheckDocumentType.Pawnshop
                    || receipt.SubType == LANLAREL.LANLARELCheckDocumentSubType.AdditionalDeposit)
                {
                    return;
                }
            }

            // A stored report opens in its viewer (note, print, XML export).
            if (document is ReportViewModel report)
            {
                report.Visualize();
                return;
            }

            var windowDialogService = ServiceLocator.Get<IWindowDialogService>();
            DialogViewModelBase viewModel;
            // The grid row may be partial, so the complete view model is fetched before the print
            // dialog is built. registeredRightnow is false because the document comes from history
            // rather than a new registration.
            document = document.GetCompleteViewModel();
            var doc = new DocumentForPrintViewModel(document, registeredRightnow: false);
            viewModel = doc;
            windowDialogService.ShowDialog("", viewModel);
        }

        public System.Windows.Input.ICommand ShowExportFormCommand { get; }
        /// <summary>
        /// Opens the export dialog with a new view model each time; the dialog gets nothing from
        /// this grid's filters or selection.
        /// </summary>
        protected void ShowExportForm()
        {
            var windowDialogService = ServiceLocator.Get<IWindowDialogService>();
            windowDialogService.ShowDialog("", new ReceiptHistoryExportViewModel());
        }

        public System.Windows.Input.ICommand ImageExecuteCommand { get; }
        /// <summary>
        /// Acts on CurrentRecord, not on a command parameter, so the grid's current row must be set
        /// before the command runs. Because the method is async void, the command returns as soon
        /// as the first await is reached.
        /// </summary>
        protected async void ImageExecute(ImageAction action)
        {
            IDocumentViewModel viewModel = CurrentRecord;
            switch (action)
            {
                case ImageAction.Print:
                    {
                        var doc = viewModel.GetCompleteViewModel();
                        var windowDialogService = ServiceLocator.Get<IWindowDialogService>();
                        windowDialogService.ShowDialog("", new DocumentForPrintViewModel(doc, registeredRightnow: false));
                    }
                    break;
                case ImageAction.Storno:
                    {
                        // Storno casts with as, so this branch expects CurrentRecord to be a
                        // receipt, and the confirmation text uses the fiscal number from the grid
                        // row.
                        ReceiptViewModel rc = viewModel as ReceiptViewModel;
                        // Any answer other than Yes leaves the receipt untouched and the grid
                        // unrefreshed.
                        if (LANLARELMessageBox.ShowYesNo("Ви дійсно бажаєте сторнувати чек №" + rc.FiscalNumber + "?", "", "Сторнувати", "Відмінити") != System.Windows.MessageBoxResult.Yes)
                            return;

                        // The confirmation runs on the grid row, and only after the user agrees is
                        // the complete receipt loaded and handed to the facade.
                        rc = rc.GetCompleteViewModel() as ReceiptViewModel;
                        // UpdateGrid runs only when the facade reports success, so a failed storno
                        // leaves the grid showing the old data.
                        if (await receiptFacade.StornoReceipt(rc))
                        {
                            UpdateGrid();

                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Wraps a model receipt in a view model and attaches the default images from
        /// ImageViewModel before the caller adds it to a document list.
        /// </summary>
        public ReceiptViewModel CreateReceiptWithImages(Receipt receipt)
        {
            ReceiptViewModel receiptViewModel = new ReceiptViewModel(receipt);
            ImageViewModel.CreateDefaultImages(receiptViewModel);
            return receiptViewModel;
        }

        /// <summary>
        /// Report counterpart of CreateReceiptWithImages, following the same
        /// wrap-then-attach-default-images order.
        /// </summary>
        public ReportViewModel CreateReportWithImages(Report report)
        {
            ReportViewModel receiptViewModel = new ReportViewModel(report);
            ImageViewModel.CreateDefaultImages(receiptViewModel);
            return receiptViewModel;
        }


        /// <summary>
        /// Column sets keyed by the string constants below. Those constants are compile-time
        /// values, so these static initializers can use them even though they appear later in the
        /// class.
        /// </summary>
        private static HashSet<string> postponeReceiptsColumns = new HashSet<string>() { dateColumnName, cashRegisterNameColumnName, cashRegisterFiscalNumberColumnName, cashierNameColumnName, commentColumnName, receiptSumColumnName };
        private static HashSet<string> receiptHistoryColumns = new HashSet<string>() { dateColumnName, reciptLocalNumberColumnName, receiptFiscalNumberColumnName, cashRegisterNameColumnName, receiptTypeNameColumnName, receiptSumColumnName, cashierNameColumnName, commentColumnName, receiptPaymentStatusName, receiptPaymentOrderName };
        private static HashSet<string> reportsDayColumns = new HashSet<string>() { dateColumnName, reciptLocalNumberColumnName, receiptFiscalNumberColumnName, cashRegisterNameColumnName, receiptTypeNameColumnName, receiptSumColumnName, cashierNameColumnName, commentColumnName };

        /// <summary>
        /// These strings are only keys compared with ColumnNames in GetCombinedRecord; their text
        /// need not match any displayed header or property name.
        /// </summary>
        private const string dateColumnName = "Date";
        private const string cashRegisterNameColumnName = "CashRegisterName";
        private const string cashRegisterFiscalNumberColumnName = "CashRegisterFiscalNumber";
        private const string cashierNameColumnName = "CashierName";
        private const string commentColumnName = "Comment";
        private const string reciptLocalNumberColumnName = "ReciptLocalNumber";
        private const string receiptFiscalNumberColumnName = "ReceiptFiscalNumberColumnName";
        private const string receiptTypeNameColumnName = "ReceiptTypeName";
        private const string receiptSumColumnName = "ReceiptSum";
        private const string receiptPaymentStatusName = "PaymentStatus";
        private const string receiptPaymentOrderName = "PaymentOrder";

        /// <summary>
        /// Joins the values of the active columns into one StringBuilder with no separators. With
        /// the postponed-receipt set this is date, sum, register name, register fiscal number,
        /// cashier and note, in that order. The order is fixed by the if-chain below, not by the
        /// HashSet.
        /// </summary>
        private StringBuilder GetCombinedRecord(T document)
        {
            var sb = new StringBuilder();
            // Each check uses the ColumnNames chosen in the constructor; a grid ID without a set
            // contributes only the columns the base constructor placed in ColumnNames.
            if (ColumnNames.Contains(dateColumnName))
            {
                sb.Append(document.OrderDate.ToString());
            }
            if (ColumnNames.Contains(receiptSumColumnName))
            {
                sb.Append(document.Sum.ToString());
            }
            if (ColumnNames.Contains(cashRegisterNameColumnName))
            {
                sb.Append(document.CashRegisterName);
            }
            if (ColumnNames.Contains(cashRegisterFiscalNumberColumnName))
            {
                sb.Append(document.CashRegisterFiscalNumber);
            }
            if (ColumnNames.Contains(cashierNameColumnName))
            {
                sb.Append(document.CashierName);
            }
            if (ColumnNames.Contains(commentColumnName))
            {
                // The comment column contributes Note, while the comment filter and sort compare
                // Comment, so a value can appear in the combined record that the comment filter
                // does not see.
                sb.Append(document.Note);
            }
            if (ColumnNames.Contains(reciptLocalNumberColumnName))
            {
                // The local-number column appends Number, not the LocalNumber used by the
                // local-number filter and sort.
                sb.Append(document.Number);
            }
            if (ColumnNames.Contains(receiptFiscalNumberColumnName))
            {
                sb.Append(document.FiscalNumber);
            }
            if (ColumnNames.Contains(receiptTypeNameColumnName))
            {
                sb.Append(document.TypeName);
            }

            // Payment status and payment order exist only on payable documents, so other rows skip
            // both columns even when the receipt-history set lists them.
            if (document is IPayableDocumentViewModel paymentDoc)
            {
                if (ColumnNames.Contains(receiptPaymentStatusName))
                {
                    sb.Append(paymentDoc.PaymentName);
                }
                if (ColumnNames.Contains(receiptPaymentOrderName))
                {
                    sb.Append(paymentDoc.PaymentOrderName);
                }
            }

            // Returns the builder rather than a string, leaving the caller of
            // CombineRecordDelegate to call ToString or append further text.
            return sb;
        }
    }
}
