/*
 * A dialog view model for a service cash deposit or withdrawal: it builds a receipt of the chosen
 * type and sum and sends it through the receipt facade. If sending fails and the receipt is
 * blocked, the receipt is stored locally. On construction it looks up the last unsent service
 * receipt. When one exists, resend mode turns on, that receipt's sum and type replace the inputs,
 * and SendToLanlarel resends it instead of building a new one. Validation requires a non-empty,
 * positive sum, and for withdrawals a sum no larger than the register's cash amount.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Facades;
using VELVARIA.MainHelpers;
using System;
using System.Threading.Tasks;

namespace VELVARIA.ViewModels {
    public class NewTransactionViewModel : DialogViewModelBase {
        RROViewModel cashRegister;
        IRroEngine rroEngine;
        IReceiptEngine receiptEngine;
        private readonly IReceiptFacade receiptFacade;

        ServiceOperationType operType;
        Action RefreshGrid { get; }
        bool displayComment;
        string operationSumString;
        decimal operationSum;

        ReceiptViewModel receipt;

        Receipt lastNoSendReceipt;
        bool resendMode;

        public NewTransactionViewModel(ServiceOperationType operationType) 
        {
            receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            cashRegister = MainHelper.Instance.CurrentCashRegister;
            rroEngine = ServiceLocator.Get<IRroEngine>();

            receiptFacade = ServiceLocator.Get<IReceiptFacade>();

            // Assigns OkClick as the asynchronous OK action held by the base class, so confirming
            // the dialog sends the receipt.
            okActionAsync = OkClick;

            operType = operationType;

            CashierName = MainHelper.Instance.CurrentUser.FIO;

            // In this constructor operationSum still has its default of 0m, so the text starts as
            // "0".
            operationSumString = operationSum.ToString();

            IsEnableChoseTypeOprAndSumMode = true;
            OpenShiftMode = true;

            // Runs last, so a pending unsent receipt overrides the type and sum set above.
            CheckNoSendLastReceipt();
        }

        public string WndName => (operType == ServiceOperationType.Input) ? "Службове внесення" : "Службова видача";
        public bool IsServiceOutput => operType == ServiceOperationType.Output;

        public ReceiptViewModel ReceiptVM => receipt;

        public bool OpenShiftMode { get; private set; }

        public bool IsEnableChoseTypeOprAndSumMode { get; private set; }

        public bool ResendMode {
            get => resendMode;
            private set => SetField(ref resendMode, value);
        }

        public NewTransactionViewModel(ServiceOperationType operationType, Action refreshGrid) : this(operationType) {
            RefreshGrid = refreshGrid;
        }

        /// <summary>
        /// Example: (Output, 500m) sets the sum to 500 and the type to Output, then the call below
        /// restores a pending receipt's values if one exists, so the pending receipt wins.
        /// </summary>
        public NewTransactionViewModel(ServiceOperationType type, decimal sum, bool closeShiftMode = true, bool isEnableChoseTypeOprAndSumMode = false) : this(type) {            
            operationSum = sum;
            operationSumString = operationSum.ToString();
            OperType = type;
            OpenShiftMode = closeShiftMode;
            IsEnableChoseTypeOprAndSumMode = isEnableChoseTypeOprAndSumMode;

            CheckNoSendLastReceipt();
        }

        public decimal OperationSum {
            get => operationSum;
            set {
                // Validates only when SetField reports that the value changed.
                if (SetField(ref operationSum, value))
                    IsOperationSumValid(value);
            }
        }

        public string Comment { get; set; }

        public string CashierName { get; }

        public ServiceOperationType OperType {
            get => operType;
            set {
                // Revalidates on every type change, because switching to Output can make an
                // unchanged sum exceed the cash in the register.
                SetField(ref operType, value);
                ValidateForm();
            }
        }

        public async Task<bool> SendToLanlarel(bool noShowReceipt = false) {

            var subType = (OperType == ServiceOperationType.Input) ?
                LANLARELCheckDocumentSubType.ServiceDeposit : LANLARELCheckDocumentSubType.ServiceIssue;

            // Reuses only a stored receipt that has XML content, and takes its sum into
            // operationSum.
            if (lastNoSendReceipt != null && lastNoSendReceipt.XMLBlob != null) {
                receipt = new ReceiptViewModel(lastNoSendReceipt);
                operationSum = receipt.Sum;
            }
            else {
                receipt = new ReceiptViewModel(LANLARELCheckDocumentType.SaleGoods, subType) {
                    Sum = OperationSum,
                };
                // A freshly built receipt is marked as fiscalising before it is sent.
                receipt.SetStatus(DocumentStatus.Fiscalising, true);
            }
            // A blank comment leaves whatever comment a reused receipt already carries.
            if (!string.IsNullOrWhiteSpace(Comment))
                receipt.Comment = Comment;

            bool isSuccess = await receiptFacade.SendServiceReceipt(receipt, noShowReceipt);
            // A failed, blocked receipt is saved with UpsertRecord. If no pending receipt was
            // known, the lookup runs again, which can switch the dialog into resend mode.
            if (!isSuccess && receipt.IsBlocked) {
                receiptEngine.UpsertRecord(receipt.Model);
                if (lastNoSendReceipt == null)
                    CheckNoSendLastReceipt();
            }
            // The grid refresh runs after every attempt, whether it succeeded or failed. It is
            // null when the dialog was built without a refresh callback.
            RefreshGrid?.Invoke();
            return isSuccess;
        }

        /// <summary>
        /// The empty check uses value, but the cash and positive checks read operationSum. Example:
        /// cash 300 with Output 500 adds the error. The result is false while any form error
        /// remains, not only this field's.
        /// </summary>
        public bool IsOperationSumValid(decimal value) {
            string recordName = nameof(OperationSum);
            ValidateEmptyField(value, recordName);

            if (OperType == ServiceOperationType.Output && operationSum > cashRegister.CashAmount)
                AddError(recordName, "Недостатньо коштів на касі для видачі");
            else
                RemoveError(recordName, "Недостатньо коштів на касі для видачі");

            ValidatePositiveDecimal(recordName, operationSum);

            return !HasErrors;
        }

        /// <summary>
        /// A ServiceDeposit subtype maps to Input, and any other subtype maps to Output.
        /// </summary>
        bool CheckNoSendLastReceipt() {
            lastNoSendReceipt = MainData.CheckNoSendLastReceiptServiceInputOutput();
            ResendMode = lastNoSendReceipt != null;
            if (ResendMode) {
                operationSum = lastNoSendReceipt.Sum;
                OperType = lastNoSendReceipt.DocSubType == LANLARELCheckDocumentSubType.ServiceDeposit ?
                    ServiceOperationType.Input : ServiceOperationType.Output;
            }
            return ResendMode;
        }

        private async Task<bool> OkClick() {
            bool ret = false;
            try {
                ret = await SendToLanlarel();
                // The dialog closes only when sending failed and no shift is open. Exceptions are
                // logged and shown, and the method then returns false.
                if (!ret && !MainHelper.Instance.IsShiftOpened)
                    Close();
            }
            catch (Exception exc) {
                Core.Utils.Logger.LogException(exc);
                LANLARELMessageBox.Show(exc.Message);
            }

            return ret;
        }

        protected override void ValidateForm() {
            IsOperationSumValid(OperationSum);
        }
    }
}
