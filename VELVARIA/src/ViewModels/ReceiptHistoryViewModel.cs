/*
 * Backs the receipt history screen. It loads fiscalised and cancelled receipts for the chosen
 * period, plus reports when no prepay order number or payment filter is set, and passes them to a
 * DocumentGridController. The controller receives UpdateFilters and UpdateGrid as callbacks; the
 * constructor also runs them once, grid first, so the filters are built from loaded records.
 * UpdateFilters turns the values in the current records into filter items, each list led by an
 * "all" item. When the newest fiscalised sale of the open shift matches the database's last
 * fiscalised receipt, its row gets a Storno icon. A command pulls missed operations from the
 * server, and SaveStorage persists the local storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using VELVARIA.Helpers.Interfaces;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.UtilityViewModels;

namespace VELVARIA.ViewModels
{
    public class ReceiptHistoryViewModel : ViewModelBase, IMainWindowTitle, ILocalStorable
    {
        /// <summary>
        /// Name of the local storage created in the constructor and shared with the grid
        /// controller.
        /// </summary>
        private const string storageName = "ReceiptHistory";

        // Receipt Engine and Report Engine
        private readonly IReceiptEngine receiptEngine;

        private readonly IReportEngine reportEngine;

        // Window Dialog Service
        private readonly IWindowDialogService dialogService;

        // Local storage
        private readonly LocalStorage storage;

        string IMainWindowTitle.WindowTitle => "Історія операцій";

        public DocumentGridController<IDocumentViewModel> GridController { get; }

        /// <summary>
        /// Check number and prepay order number passed to the receipt history query; the setters
        /// only store the value and do not reload the grid.
        /// </summary>
        private string findCheckNumber = string.Empty;
        private string findPrePayOrderNum = string.Empty;
        private List<IDocumentViewModel> allDocumentByPeriod = new List<IDocumentViewModel>();
        private List<IDocumentViewModel> filteredDocs = new List<IDocumentViewModel>();

        public ReceiptHistoryViewModel(IReceiptEngine receiptEngine, IReportEngine reportEngine, IWindowDialogService dialogService, ILocalStorageFactory storageFactory)
        {
            this.receiptEngine = receiptEngine;
            this.reportEngine = reportEngine;
            this.dialogService = dialogService;

            // Bit flags that choose which filter controls the grid controller offers.
            FilterType availableFilters = FilterType.Date | FilterType.User | FilterType.CashRegister | FilterType.PaymentType | FilterType.BusinessUnit | FilterType.PaymentOrder;

            storage = storageFactory.CreateStorage(storageName);
            // UpdateFilters and UpdateGrid are passed as callbacks, so the controller can reload
            // rows and rebuild filter lists on its own.
            GridController = new DocumentGridController<IDocumentViewModel>(UpdateFilters, UpdateGrid, availableFilters, GridID.ReceiptHistory, storage);
            // Must run before UpdateFilters, which reads GridController.Records.
            UpdateGrid();
            UpdateFilters();
            LoadLastShiftOperationsCommand = new RelayCommand(LoadLastShiftOperations);
        }

        public ICommand LoadLastShiftOperationsCommand { get; }

        protected void LoadLastShiftOperations()
        {
            // A missing RRO gives 0, which leads to the "open shift only" message in the else
            // branch.
            long fiscalNumber = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
            if (fiscalNumber > 0)
            {
                // Offline mode or a failed ping stops the load before any state request reaches
                // the server.
                if (LANLARELApi.CurrentRegister.OfflineMode || !LANLARELApi.PingLANLARELSrw())
                {
                    LANLARELMessageBox.Show("Завантаження неможливе, так як відсутній зв’язок з сервером ФСКО");
                    return;
                }

                CmdCashRegisterStateResp respInfo = LANLARELApi.GetRROState(fiscalNumber);

                // A null response or a shift that is not Opened ends the command with no message.
                if (respInfo != null && respInfo.ShiftState == ShiftState.Opened)
                {
                    // The grid is reloaded only when GetLostOprByShift returns true; otherwise the
                    // rows stay as they are.
                    if (MainData.GetLostOprByShift(fiscalNumber, respInfo, false, LANLARELApi.CurrentRegister.DbShiftId))
                    {
                        UpdateGrid();
                        LANLARELMessageBox.Show("Дані по операціям успішно завантажено");
                    }
                    else
                    {
                        LANLARELMessageBox.Show("Відсутні нові операції для завантаження");
                    }
                }
            }
            else
            {
                LANLARELMessageBox.Show("Завантаження операцій доступно лише по відкритій зміні");
            }
        }

        public void UpdateSearchField()
        {
            // Assigning empty text and then the saved query makes the setter run twice with
            // differing values, so any search it triggers is repeated with the same text.
            var query = GridController.SearchedQuery;
            GridController.SearchedQuery = "";
            GridController.SearchedQuery = query;
        }

        public string FindCheckNumber
        {
            get => findCheckNumber;
            set
            {
                SetField(ref findCheckNumber, value);
            }
        }

        public string FindPrePayOrderNum
        {
            get => findPrePayOrderNum;
            set
            {
                SetField(ref findPrePayOrderNum, value);
            }
        }

        private void UpdateFilters()
        {
            // Every list starts with one active "Всі" item flagged as the all-items option; values
            // from Records are added after it as inactive items.
            List<FilterBoxItem> tmpListBusinesUnits = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpFiscalNumberList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpCahierNamesList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpOperationNamesList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpLocalNumbersList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpSumsList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpDiscountsList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpCommentDPSList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            List<FilterBoxItem> tmpCashRegisterFiscalNumberList = new List<FilterBoxItem>()
            {
                new FilterBoxItem()
                {
                    Activate = true,
                    AllItemsFilterOption = true,
                    DisplayName = "Всі"
                }
            };

            GridController.Records.Select(d => d.BusinessUnitName).Distinct().ToList().ForEach(d => tmpListBusinesUnits.Add((new FilterBoxItem() { Activate = false, DisplayName = d })));
            GridController.BusinessUnitsFilter = tmpListBusinesUnits;

            // This list has no Distinct, so a fiscal number that occurs in several rows appears
            // several times, and the same holds for local numbers below.
            GridController.Records.Select(d => d.FiscalNumber).ToList().ForEach(d => tmpFiscalNumberList.Add((new FilterBoxItem() { Activate = false, DisplayName = d })));
            GridController.FiscalNumbersFilter = tmpFiscalNumberList;

            GridController.Records.Select(d => d.CashRegisterFiscalNumber).Distinct().ToList().ForEach(d => tmpCashRegisterFiscalNumberList.Add((new FilterBoxItem() { Activate = false, DisplayName = d })));
            GridController.FiscalNumbersRroFilter = tmpCashRegisterFiscalNumberList;

            GridController.Records.Select(d => d.CashierName).Distinct().ToList().ForEach(d => tmpCahierNamesList.Add((new FilterBoxItem() { Activate = false, DisplayName = d })));
            GridController.CashierNamesFilter = tmpCahierNamesList;

            GridController.Records.Select(d => d.OperationName).Distinct().ToList().ForEach(d => tmpOperationNamesList.Add((new FilterBoxItem() { Activate = false, DisplayName = d })));
            GridController.OperationNamesFilter = tmpOperationNamesList;

            GridController.Records.Select(d => d.LocalNumber).ToList().ForEach(d => tmpLocalNumbersList.Add((new FilterBoxItem() { Activate = false, DisplayName = d.ToString() })));
            GridController.LocalNumbersFilter = tmpLocalNumbersList;

            // Sums are distinct as decimals and shown with two decimal places, so 12.5 appears as
            // "12.50".
            GridController.Records.Select(d => d.Sum).Distinct().ToList().ForEach(d => tmpSumsList.Add((new FilterBoxItem() { Activate = false, DisplayName = $"{d:#0.00}" })));
            GridController.SumsFilter = tmpSumsList;

            // Only receipt rows have DiscountSum, so reports add nothing to this list.
            GridController.Records
                .Where(d => d is ReceiptViewModel)
                .Select(d => ((ReceiptViewModel)d).DiscountSum)
                .Distinct()
                .ToList()
                .ForEach(discount =>
                {
                    // DiscountSum is text, so the zero discount is compared as the comma-decimal
                    // string "0,00". The #0.00 format in the interpolation does not change a
                    // string, so the text is shown as it is.
                    if (discount != "0,00")
                    {
                        tmpDiscountsList.Add(new FilterBoxItem() { Activate = false, DisplayName = $"{discount:#0.00}" });
                    }
                });

            GridController.DiscountsFilter = tmpDiscountsList;

            GridController.Records
                .Select(d => d.Comment)
                .Distinct()
                .ToList()
                .ForEach(comment =>
                {
                    // Empty or whitespace-only comments do not get a filter item.
                    if (!string.IsNullOrWhiteSpace(comment))
                    {
                        tmpCommentDPSList.Add(new FilterBoxItem() { Activate = false, DisplayName = comment });
                    }
                });

            GridController.CommentDPSFilter = tmpCommentDPSList;
        }

        /// <summary>
        /// Loads receipts and reports for the period, keeps only fiscalised or cancelled receipts, and
        /// sorts everything by date and then local number.
        /// </summary>
        private void UpdateGrid()
        {
            // The payment status and payment order option come from the controller's current
            // filter selections.
            var paymentStatus = GridController.SelectedPayment.Key;
            var paymentType = GridController.SelectedPaymentOrderOption.Option;

            // The RRO record of the open shift, or null when no shift is open; it is passed to
            // both history queries.
            var rro = MainHelper.Instance.OpenedShift != null ? ServiceLocator.Get<RroEngine>().GetRecord(MainHelper.Instance.OpenedShift.RROID) : null;
            List<Receipt> receipts = receiptEngine.GetReceiptsHistory(LANLARELApi.CurrentRegister.FirmId, GridController.StartPeriod, GridController.EndPeriod, null, null, rro, paymentStatus, paymentType, findCheckNumber, findPrePayOrderNum, false, false, false);
            receipts = receipts.Where(receiptModel => receiptModel.Status == DocumentStatus.Fiscalised || receiptModel.Status == DocumentStatus.Canceled).ToList();

            List<Report> reports = new List<Report>();

            // A receipt does not have a reports if its a prepay order receipt
            if (String.IsNullOrWhiteSpace(findPrePayOrderNum))
            {
                // Additionaly, the second condition is if we are applying filters for paymentOrders in receipts, we hide reports from history
                reports = paymentStatus == PaymentStatus.Undefined && paymentType == (PaymentOrder)(-1) ? reportEngine.GetReportsHistory(LANLARELApi.CurrentRegister.FirmId, GridController.StartPeriod, GridController.EndPeriod, null, null, rro, findCheckNumber) : new List<Report>();
            }

            // Receipts are converted first so that HandleReceiptForCancelation can find the
            // matching receipt row by ID before report rows are added.
            List<IDocumentViewModel> allDocuments = new List<IDocumentViewModel>(receipts
                                                                       .Select(r => GridController.CreateReceiptWithImages(r))
                                                                       .ToList());
            HandleReceiptForCancelation(receipts, allDocuments);
            allDocuments
                .AddRange(reports
                .Select(r => GridController.CreateReportWithImages(r))); // Adds the new reports
            List<IDocumentViewModel> sortedDocuments = allDocuments
                .OrderBy(x => x.OrderDate)
                .ThenBy(x => x.LocalNumber)
                .ToList();

            // The same sorted list becomes both the full set for the period and the displayed
            // records.
            GridController.AllDocumentsByPeriod = sortedDocuments;
            GridController.Records = sortedDocuments;
        }

        /// <summary>
        /// Adds the Storno icon to at most one row: the newest fiscalised sale. Several checks must
        /// all pass, and any failure returns without changing the rows.
        /// </summary>
        private void HandleReceiptForCancelation(List<Receipt> receiptModels, List<IDocumentViewModel> gridRows)
        {
            // No open shift or no loaded receipts means there is nothing to mark.
            if (!MainHelper.Instance.IsShiftOpened || receiptModels == null || !receiptModels.Any())
            {
                return;
            }

            // Picks the storno-enabled fiscalised SaleGoods receipt with the highest Ordernum,
            // using the later OrderDate to break ties.
            var lastReceiptLocal = receiptModels.Where(r => r.IsCanStornoReceipt && r.DocType == LANLARELCheckDocumentType.SaleGoods && r.Status == DocumentStatus.Fiscalised).OrderByDescending(r => r.Ordernum).ThenByDescending(r => r.OrderDate).FirstOrDefault();
            // The candidate must belong to the open shift and must also be the newest of all
            // loaded receipts under the same ordering. For example, if a cancelled receipt with
            // Ordernum 8 is loaded and the candidate has 7, nothing is marked.
            if (lastReceiptLocal == null || lastReceiptLocal.ShiftID != MainHelper.Instance.OpenedShift.ID || lastReceiptLocal.ID != receiptModels.OrderByDescending(r => r.Ordernum).ThenByDescending(r => r.OrderDate).First().ID)
            {
                return;
            }

            // The database is checked as well, because the loaded list is limited by the period
            // and search filters.
            Receipt lastReceiptFromDB = receiptEngine.LookUpLastFiscalisedReceipt();

            // A different last receipt, or a cancelled one, stops the marking.
            if (lastReceiptFromDB.CanHavePositions == false && lastReceiptFromDB.Status == DocumentStatus.Canceled || (lastReceiptFromDB.ID != lastReceiptLocal.ID || lastReceiptFromDB.Status == DocumentStatus.Canceled))
            {
                return;
            }
            // The row is matched by ID in the view models built in UpdateGrid.
            var lastReceipt = gridRows.Where(r => r.ID == lastReceiptLocal.ID).FirstOrDefault() as ReceiptViewModel;

            // Storno goes to the front of that row's image list, ahead of any Print icon.
            ImageViewModel.CreateStornoImage(lastReceipt);
        }

        public void SaveStorage()
        {
            // Persists the storage that was created in the constructor and handed to the grid
            // controller.
            storage.Save();
        }
    }
}
