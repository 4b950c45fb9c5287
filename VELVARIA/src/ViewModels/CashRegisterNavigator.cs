/*
 * Drives the cash register screen by turning the current register state, meaning its operation
 * stage and document type, into a side operation panel and a receipt grid view. The constructor
 * rebuilds the state from the register's stored composite state, then creates the panel and the
 * grid for it. Assigning State runs Navigate, which replaces the panel only when the panel kind
 * changes, refreshes the grid and the panel, and persists the state except during preview and
 * terminal confirmation. Receipt change events from the receipt state reset the register or switch
 * the document type, and the grid is then rebuilt for the resulting type. Dispose releases the
 * grid and removes the receipt event handler.
 */
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.LANLAREL;
using VELVARIA.ViewModels.CashRegister;
using System;
using System.Linq;

namespace VELVARIA.ViewModels
{
    /// <summary>
    /// Acts as both the navigator and the register context, so each panel and grid it creates gets
    /// this instance and can call back into State, Navigate and SetWaitBarVisibility.
    /// </summary>
    public class CashRegisterNavigator : ViewModelBase, IDisposable, ICashRegisterNavigator, ICashRegisterContext
    {
        private const string InvalidNavigationMessage = "Здійснена спроба виконати неможливу операцію.";

        private MainHelpers.MainHelper manager;
        /// <summary>
        /// Register view model whose stored composite state is read once at construction and is
        /// written back by Navigate.
        /// </summary>
        private RROViewModel cashRegister;
        private CashRegisterOperation selectedOperationView;
        private CashRegisterGridBaseViewModel gridViewModel;
        private bool waitEnabled = false;
        private LocalStorage storage;
        /// <summary>
        /// Starts as Undefined and is replaced in the constructor; Navigate compares against it to
        /// decide whether a new panel is needed.
        /// </summary>
        private CashRegisterSidePanel currentSidePanel = CashRegisterSidePanel.Undefined;
        private ReceiptState receiptState;
        private CashRegisterState[] notPersistStates = new[] { CashRegisterState.PreviewReceipt, CashRegisterState.ConfirmTerminalPayment };

        public CashRegisterNavigator(LocalStorage storage, ReceiptState receiptState)
        {
            manager = MainHelpers.MainHelper.Instance;
            // Prefers the helper's current register; otherwise wraps the API register's info, or
            // an empty Rro when the register or its RRO is missing.
            cashRegister = MainHelpers.MainHelper.Instance.CurrentCashRegister ?? new RROViewModel(LANLARELApi.CurrentRegister.RRO?.info ?? new Rro());
            this.storage = storage;
            this.receiptState = receiptState;
            receiptState.ReceiptChanged += OnReceiptChanged;
            // Assigns the field rather than State so Navigate does not run yet; Refresh would
            // dereference the grid and panel, which do not exist until the next lines.
            state = new CashRegisterStateFactory().CreateState(cashRegister.CompositeState, this);
            currentSidePanel = DetermineSidePanel(state);
            // Set on the field directly, so no PropertyChanged is raised and there is no earlier
            // panel to dispose.
            selectedOperationView = GetSideView(currentSidePanel);
            ChangeGridView(state.DocType);
        }

        /// <summary>
        /// Same instance as SelectedOperation, exposed read-only.
        /// </summary>
        public CashRegisterOperation OperationView => selectedOperationView;

        public bool WaitEnabled
        {
            get { return waitEnabled; }
            // While the main window is in lock mode the stored value is forced to false; a missing
            // main window view model counts as unlocked. Example: lock mode on and value true
            // stores false.
            set { SetField(ref waitEnabled, manager.MainWindowViewModel?.IsLockMode ?? false ? false : value, "WaitEnabled"); }
        }

        public ReceiptViewModel Receipt
        {
            get
            {
                return receiptState.Receipt;
            }
        }

        public CashRegisterGridBaseViewModel GridViewModel
        {
            get
            {
                return gridViewModel;
            }
            private set
            {
                if (gridViewModel != value)
                {
                    // A grid of the same runtime type is kept and the new instance is discarded,
                    // so switching from None to Sales keeps the existing ReceiptGridViewModel.
                    if (gridViewModel?.GetType() == value?.GetType())
                        return;
                    // The outgoing grid is disposed before the replacement is stored; setting null
                    // disposes the current grid.
                    Unregister(gridViewModel);
                    gridViewModel = value;
                    OnPropertyChanged("GridViewModel");
                }
            }
        }

        private void Unregister(CashRegisterGridBaseViewModel viewModel)
        {
            if (viewModel != null)
            {
                viewModel.Dispose();
            }

        }

        public CashRegisterOperation SelectedOperation
        {
            get
            {
                return selectedOperationView;
            }
            private set
            {
                if (selectedOperationView != value)
                {
                    // The outgoing panel is disposed before the new one is published.
                    selectedOperationView?.Dispose();
                    selectedOperationView = value;
                    OnPropertyChanged("SelectedOperation");
                }
            }
        }

        ICashRegisterState state;

        public ICashRegisterState State
        {
            get
            {
                return state;
            }
            set
            {
                // Reassigning the same or an equal state does nothing, so no navigation or
                // persistence happens.
                if (!Object.Equals(state, value))
                {
                    state = value;
                    Navigate();
                }
            }
        }

        public IReceiptState ReceiptState => receiptState;

        public void Navigate()
        {
            var panel = DetermineSidePanel(State);
            if (panel != currentSidePanel)
            {
                currentSidePanel = panel;
                // Stages that map to the same panel keep the current instance; for a sale,
                // BeforePay to AfterPay stays on Payment and is only updated by Refresh.
                SelectedOperation = GetSideView(currentSidePanel);
            }
            Refresh();
            // Previewing the receipt and confirming a terminal payment are never persisted.
            // After a restart, the register resumes from the last persisted stage instead of one
            // of these.
            if (!notPersistStates.Contains(state.Operation))
            {
                // Stores the composite state on the register so the constructor can rebuild it
                // later.
                cashRegister.PersistState(state.CompositeState);
            }
        }

        public void Refresh()
        {
            // Requires both the grid and the panel to be set, which holds after construction.
            GridViewModel.Refresh();
            SelectedOperation.UpdateOperation();
        }

        public void SetWaitBarVisibility(bool visible)
        {
            // Goes through the WaitEnabled setter so lock mode still suppresses the wait bar.
            WaitEnabled = visible;
        }

        private void OnReceiptChanged(object sender, ReceiptStateChangedArgs e)
        {
            var receipt = e.Receipt;
            if (receipt == null)
            {
                // A null receipt clears the register, and the state is reset, after which the grid
                // falls back to the reset document type.
                cashRegister.Clear();
                State.ResetCashRegister();
            }
            else if (cashRegister?.CurrentReceipt != receipt.ID)
            {
                cashRegister.ChangeReceipt(receipt);
                // The receipt's type and subtype are converted to a register document type, and
                // its payment order is passed along with it.
                State.ChangeDocumentType(DocTypeConverter.Convert(receipt.Type, receipt.SubType), receipt.PaymentOrder);
            }
            // Runs for every event, so even a kept grid receives the current receipt through
            // ChangeGridView.
            ChangeGridView(State.DocType);
        }

        private void ChangeGridView(CashRegisterDocType docType)
        {
            GridViewModel = GetGridView(docType);
            // Assigned after the setter, so a grid kept because its type matched still gets the
            // latest receipt.
            GridViewModel.ReceiptVM = receiptState.Receipt;
        }

        private void OnMainViewChnaged()
        {
            SelectedOperation.UpdateOperation();
        }

        /// <summary>
        /// None is treated as a sale receipt. Any other type outside sale or return throws.
        /// </summary>
        private CashRegisterGridBaseViewModel GetGridView(CashRegisterDocType docType)
        {
            switch (docType)
            {
                case CashRegisterDocType.None:
                case CashRegisterDocType.Sales:
                    {
                        // Each call builds a new grid; the GridViewModel setter decides whether it
                        // is used.
                        return new ReceiptGridViewModel(storage, this);
                    }
                case CashRegisterDocType.Return:
                    {
                        return new ReturnReceiptGridViewModel(storage, this);
                    }
                default:
                    throw new ArgumentException("Недопустиме значення параметра");
            }
        }

        /// <summary>
        /// This maps a stage and document type to a panel. A start or selection stage with no
        /// document type shows the sale start panel. A payment stage requires a known receipt or
        /// return type and throws otherwise. Fiscalized covers both a receipt being sent and a
        /// sent one.
        /// </summary>
        private CashRegisterSidePanel DetermineSidePanel(ICashRegisterState state)
        {
            CashRegisterSidePanel result;
            switch (state.Operation)
            {
                case CashRegisterState.Empty:
                case CashRegisterState.PrepareReceipt:
                    {
                        switch (state.DocType)
                        {
                            case CashRegisterDocType.None:
                            case CashRegisterDocType.Sales:
                                result = CashRegisterSidePanel.Start;
                                break;
                            case CashRegisterDocType.Return:
                                result = CashRegisterSidePanel.ReturnStart;
                                break;
                            default:
                                throw new InvalidOperationException(InvalidNavigationMessage);
                        }
                        break;
                    }
                // Unlike the start stages, a payment stage with None as its type throws instead of
                // falling back to a sale.
                case CashRegisterState.BeforePay:
                case CashRegisterState.AfterPay:
                case CashRegisterState.PaymentError:
                    {
                        switch (state.DocType)
                        {
                            case CashRegisterDocType.Sales:
                                result = CashRegisterSidePanel.Payment;
                                break;
                            case CashRegisterDocType.Return:
                                result = CashRegisterSidePanel.ReturnPayment;
                                break;
                            default:
                                throw new InvalidOperationException(InvalidNavigationMessage);
                        }
                        break;
                    }
                case CashRegisterState.WaitAnswerFromGov:
                case CashRegisterState.ShowFiscalisedReceipt:
                    {
                        result = CashRegisterSidePanel.Fiscalized;
                        break;
                    }
                case CashRegisterState.ConfirmTerminalPayment:
                    {
                        result = CashRegisterSidePanel.ConfirmTerminalPayment;
                        break;
                    }
                case CashRegisterState.PreviewReceipt:
                    {
                        result = CashRegisterSidePanel.PreviewReceipt;
                        break;
                    }
                // Any stage not listed, including one the factory might produce, aborts navigation
                // with an exception.
                default:
                    throw new InvalidOperationException(InvalidNavigationMessage);
            }
            return result;
        }

        /// <summary>
        /// Builds a fresh panel for each call; every panel receives this navigator and the shared
        /// receipt state.
        /// </summary>
        private CashRegisterOperation GetSideView(CashRegisterSidePanel panel)
        {
            switch (panel)
            {
                case CashRegisterSidePanel.Start:
                    {
                        return new ReceiptStartViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.Payment:
                    {
                        return new CashRegisterPaymentViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.Fiscalized:
                    {
                        return new ReceiptFiscalizedViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.ReturnStart:
                    {
                        return new ReturnReceiptStartViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.ReturnPayment:
                    {
                        return new ReturnReceiptOperationsViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.ConfirmTerminalPayment:
                    {
                        // A terminal payment waiting for confirmation stays on the payment panel,
                        // which fiscalizes the paid receipt.
                        return new CashRegisterPaymentViewModel(this, receiptState);
                    }
                case CashRegisterSidePanel.PreviewReceipt:
                    {
                        return new ReceiptCashRegisterPreviewViewModel(this, receiptState);
                    }
                default:
                    // Undefined, the initial panel value, has no view and lands here.
                    throw new ArgumentException("Недопустиме значення параметра");
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            // Disposes the grid and detaches the handler so later receipt changes no longer reach
            // this navigator.
            Unregister(GridViewModel);
            receiptState.ReceiptChanged -= OnReceiptChanged;
        }
        #endregion
    }
}
