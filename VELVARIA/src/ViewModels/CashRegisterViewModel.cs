/*
 * Backs the cash register working area: it opens the current register if needed, shows the shift
 * and online/offline status, and offers commands for new sale and return receipts, service deposit
 * and issue, X and Z reports, and cancelling a receipt. The private constructor prepares the
 * register, the local storage and the commands. The public constructor then creates the
 * ReceiptState and the navigator that share that storage. The command lambdas read receiptState
 * and navigator only when they run, so they rely on the public constructor having set both fields.
 * ReceiptChanged refreshes HasReceipt, and Dispose unsubscribes before disposing the navigator and
 * the receipt state.
 */
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.Interfaces;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.Common;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.ViewModels.CashRegister;
using Timer = System.Timers.Timer;

namespace VELVARIA.ViewModels
{
    public class CashRegisterViewModel : ViewModelBase, IDisposable, ILocalStorable
    {
        /// <summary>
        /// One storage instance is shared by the funds view model and the navigator; SaveStorage
        /// persists it.
        /// </summary>
        private LocalStorage storage;
        private const string storageName = "CashRegisterWorkingArea";

        #region ctors

        private MainHelper manager;
        private CashRegisterFundsViewModel cashRegisterIncome;
        private CashRegisterNavigator navigator;
        private RROViewModel cashRegister;
        private ReceiptState receiptState;
        
        private CashRegisterViewModel()
        {
            manager = MainHelper.Instance;
            // The register is opened only when none is current and the login data carries an RRO;
            // cashRegister is read after that so it picks up a register opened here.
            if (manager.CurrentCashRegister == null && MainData.LoginData.RRO != null)
                manager.OpenCashRegister();
            
            cashRegister = manager.CurrentCashRegister;
            // The storage name fixes which saved working-area data is loaded, so changing it
            // starts from an empty store.
            storage = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage(storageName);
            cashRegisterIncome = new CashRegisterFundsViewModel(storage);

            #region Transactions Commands;

            ServiceDepositCommand = new RelayCommand(NewTransactionEnabled, ServiceDeposit);
            ServiceIssueCommand = new RelayCommand(NewTransactionEnabled, ServiceIssue);

            // Each enablement query also raises CanChangeDocument, so bound visuals follow the
            // same value the command uses.
            CreateReceiptCommand = new GenericCommand<CashRegisterDocType>(o =>
                {
                    OnPropertyChanged(nameof(CanChangeDocument));
                    return CanChangeDocument;
                }, 
                o =>
                {
                    // A new receipt of the chosen document type always starts in the Sales payment
                    // order, and the grid is enabled for entering positions.
                    receiptState.CreateReceipt(o, PaymentOrder.Sales);
                    navigator.GridViewModel.UpdateGridEnabled(true);
                });

            // Returns are created with the Sales payment order as well, under the same
            // CanChangeDocument rule.
            ReturnReceiptCommand = new RelayCommand(() => CanChangeDocument, () =>
            {
                receiptState.CreateReceipt(CashRegisterDocType.Return, PaymentOrder.Sales);
            });
        
            // The Z report is disabled in offline mode; RequestToCloseShift is called with false.
            ZReportCommand = new RelayCommand(() => !LANLARELApi.CurrentRegister.OfflineMode, () =>
            {
                manager.RequestToCloseShift(false);
            });
            CancelReceiptCommand = new RelayCommand(CancelReceiptEnabled, CancelReceipt);
            XReportCommand = new RelayCommand(XReportEnabled, XReport);
            #endregion
        }

        /// <summary>
        /// The optional receipt view model is passed to ReceiptState; the storage must already
        /// exist because the navigator is built on it.
        /// </summary>
        public CashRegisterViewModel(ReceiptViewModel viewModel = null) : this()
        {
            receiptState = new ReceiptState(cashRegister, viewModel);
            navigator = new CashRegisterNavigator(storage, receiptState);
            // This subscription is removed in Dispose, so the receipt state does not keep this
            // view model alive.
            receiptState.ReceiptChanged += RefreshReceipt;
        }
        
        #endregion

        /// <summary>
        /// These read MainHelper.Instance directly rather than the cashRegister field, so they show
        /// the register current at read time.
        /// </summary>
        public string CashRegisterFiscalNumber => MainHelper.Instance.CurrentCashRegister.FiscalNumber.ToString();
        public string GoName => MainHelper.Instance.CurrentCashRegister.BusinessUnitName; 
        
        public string CashierName => MainHelper.Instance.CurrentUser.FIO;

        //-----------------------------------offline-----------------------//
        public DateTime OpenShiftOrOfflineDate =>
            MainHelper.Instance.OpenedShift.DateBeg > MainHelper.Instance.DtBegOfflineModeCurRRO
                ? MainHelper.Instance.OpenedShift?.DateBeg ?? DateTime.MinValue
                : MainHelper.Instance.DtBegOfflineModeCurRRO;

        /// <summary>
        /// Only the time is shown when the start is today; for example, a start at 09:15 today
        /// gives "HH:mm", and one from yesterday adds the date.
        /// </summary>
        public string OfflineBeginFormat => OpenShiftOrOfflineDate.Date == DateTime.Now.Date
            ? "HH:mm"
            : "dd.MM.yy HH:mm"; 
        
        /// <summary>
        /// The shift start is shown when it is later than the offline start; otherwise the offline
        /// start is shown while still offline, or the offline end once back online.
        /// </summary>
        public string TimeToStartShiftOrOffline
        {
            get =>
              MainHelper.Instance.OpenedShift.DateBeg > MainHelper.Instance.DtBegOfflineModeCurRRO
                  ? $@"з {MainHelper.Instance.OpenedShift.DateBeg.Value:dd.MM.yy HH:mm}"
                  : LANLARELApi.CurrentRegister.OfflineMode ?
                          $@"з {MainHelper.Instance.DtBegOfflineModeCurRRO:dd.MM.yy HH:mm}" :
                          $@"з {MainHelper.Instance.DtEndOfflineModeCurRRO:dd.MM.yy HH:mm}";
            // The setter ignores its value and only raises the change notification, so assigning
            // anything makes bindings re-read the getter.
            set { OnPropertyChanged(nameof(TimeToStartShiftOrOffline)); }
        }
        
        public string CashRegisterStatus 
        {
            get
            {
                return MainHelper.Instance.MainWindowViewModel.IsOffline ? "Офлайн" : "Онлайн";
            }
            // As above, setting only forces bindings to re-read the online or offline text.
            set { OnPropertyChanged(nameof(CashRegisterStatus)); }
        }

        public CashRegisterNavigator Navigator => navigator;

        public CashRegisterFundsViewModel CashRegisterIncome
        {
            get => cashRegisterIncome;
            set => SetField(ref cashRegisterIncome, value);
        }

        public bool SalesMode => cashRegister.Mode == CashRegisterModeType.Sale;


        /// <summary>
        /// Delegates to the navigator's state, so the current operation screen decides whether the
        /// document may be changed.
        /// </summary>
        public bool CanChangeDocument => navigator.State.CanChangeDocument;

        #region Commands

        #region CreateReceipt
        public ICommand CreateReceiptCommand { get; }
        
        #endregion

        #region ServiceDeposit

        public ICommand ServiceDepositCommand { get; }

        private void ServiceDeposit()
        {
            var viewModel = new NewTransactionViewModel(ServiceOperationType.Input);
            ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, viewModel);
        }

        public ICommand ServiceIssueCommand { get; }

        private void ServiceIssue()
        {
            var viewModel = new NewTransactionViewModel(ServiceOperationType.Output);
            ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, viewModel);
        }
        #endregion

        #region ReturnReceipt

        public ICommand ReturnReceiptCommand { get; }

        #endregion
        
        #region ZReport

        public ICommand ZReportCommand { get; }

        #endregion

        #region  CancelReceipt

        public ICommand CancelReceiptCommand { get; }

        /// <summary>
        /// Cancelling is allowed or blocked by the navigator's state, not by this view model.
        /// </summary>
        private Func<bool> CancelReceiptEnabled => () 
            => navigator.State.CanCancel;

        private void CancelReceipt()
        {
            string message = "Дані поточного чека будуть втрачені. Відмінити чек?";
            // Any status other than Undefined counts as paid and gets the stronger warning.
            if (receiptState.Receipt.PaymentStatus != PaymentStatus.Undefined)
                message = "Ви впевнені що бажаєте відмінити сплачений чек?";

            // Any answer other than Yes, including closing the box, leaves the receipt untouched.
            if (LANLARELMessageBox.ShowYesNo(message, "Попередження", "Так", "Ні") != MessageBoxResult.Yes)
                return;

            receiptState.CancelReceipt();
        }

        /// <summary>
        /// Raised from RefreshReceipt whenever the receipt state reports a change.
        /// </summary>
        public bool HasReceipt => receiptState.Receipt != null;
        
        #endregion

        #region XReport

        public ICommand XReportCommand { get; }

        private Func<bool> XReportEnabled => () => !LANLARELApi.CurrentRegister.OfflineMode;

        private void XReport()
        {
            var model = new ReportViewModel(ReportType.XReport);
            // The report is saved only when the preview dialog returns true; false or null
            // discards it.
            var isPrint = ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, new DocumentForPrintViewModel(model, false)) == true;
            if (isPrint)
                model.Save();
        }
        #endregion
        
        /// <summary>
        /// Shared by service deposit and issue, so both are unavailable in offline mode.
        /// </summary>
        private Func<bool> NewTransactionEnabled => () => !LANLARELApi.CurrentRegister.OfflineMode;

        #endregion

        #region IUnit members

        public void Dispose()
        {
            receiptState.ReceiptChanged -= RefreshReceipt;

            // The handler is removed before disposal so no change event reaches this view model
            // mid-teardown.
            navigator.Dispose();
            receiptState.Dispose();
        }

        #endregion

        #region StorageHelpers

        public void SaveStorage()
        {
            storage.Save();
        }
        
        #endregion
        
        #region Receipt

        private void RefreshReceipt(object sender, ReceiptStateChangedArgs e)
        {
            Refresh();
        }
        
        private void Refresh()
        {
            OnPropertyChanged(nameof(HasReceipt));
        }
        #endregion
    }
}
