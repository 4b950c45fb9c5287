/*
 * Wraps one cash register record as a bindable view model and keeps its drawer cash, service
 * deposit and issue totals, closed and postponed receipt counts, open flag and current receipt
 * state in step with user actions. Setters write straight into the Rro model and raise change
 * notifications. The operation methods then call Persist, which upserts the whole model through
 * the register engine; PersistState saves through UpdateState instead, and OnRecalculated saves
 * nothing. Sale, return and service receipts move cash and counters through HandleSoldReceipt,
 * HandlesServiceReceipt and InvalidateReceipt, which route into PerformRegularOperation,
 * PerformServiceOperation and ChangeReceiptCount. The current receipt is held by ID and reloaded
 * on demand; with no ID set, the opened shift's current receipt is used.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Responses;
using VELVARIA.MainHelpers;
using VELVARIA.LANLAREL;
using System;
using System.Timers;

namespace VELVARIA.ViewModels
{
    public class RROViewModel : ViewModelBase
    {
        /// <summary>
        /// Both engines are fetched once in the constructor: rroEngine saves the register record,
        /// and receiptEngine loads receipts by ID or by shift.
        /// </summary>
        private IRroEngine rroEngine;
        private IReceiptEngine receiptEngine;
        /// <summary>
        /// Supplies the opened shift whose current receipt is used when no receipt ID is tracked.
        /// </summary>
        private MainHelper manager;

        /// <summary>
        /// When Settings is null a default SettingsValues is used, so ParsedSettings is never null
        /// after construction.
        /// </summary>
        public RROViewModel(Rro cashRegister)
        {
            Model = cashRegister;

            rroEngine = ServiceLocator.Get<IRroEngine>();
            receiptEngine = ServiceLocator.Get<IReceiptEngine>();
 
            manager = MainHelper.Instance;

            if (cashRegister.Settings != null)
            {
                ParsedSettings = SettingsValues.Parse(cashRegister.Settings);
            }
            else
            {
                ParsedSettings = new SettingsValues();
            }
        }

        /// <summary>
        /// Copies the receipt count, service totals and cash amount from the register info in
        /// MainData.LoginData through the notifying setters; the postponed count is not copied and
        /// nothing is persisted here.
        /// </summary>
        public void OnRecalculated()
        {
            var newState = MainData.LoginData.RRO.info;

            ReceiptCount = newState.ReceiptCount;
            ServiceInputedMoney = newState.ServiceInputedMoney;
            ServiceOutputedMoney = newState.ServiceOutputedMoney;
            CashAmount = newState.CashAmount;
        }

        /// <summary>
        /// Each call adds another handler to the Recalculated event, so calling it twice makes
        /// every recalculation run OnRecalculated twice.
        /// </summary>
        public void SubscribeToModel()
        {
            MainData.LoginData.RRO.Recalculated += OnRecalculated;
        }

        public Rro Model { get; private set; }

        // cash register status properties
        public string Name { get => Model.Name; }

        public long LocalNumber { get => Model.LocalNumber; }

        /// <summary>
        /// Resolves the engine and looks up the business unit by BusinessUnitID on every read.
        /// </summary>
        public string BusinessUnitName { get => ServiceLocator.Get<IBusinessUnitEngine>().GetBusinessUnit(BusinessUnitID).Name; }

        public long FiscalNumber { get => Model.FiscalNumber; }

        public long BusinessUnitID { get => Model.BusinessUnitID; }

        public bool CanEditPrice { get => Model.PriceCanModify; }

        public bool CanEditReturnPrice { get => Model.ReturnCanModify; }

        public CashRegisterModeType Mode { get => Model.Mode; }

        /// <summary>
        /// This and the notifying properties below write into Model and raise their own change
        /// notification but never save; callers rely on Persist for that.
        /// </summary>
        public bool IsOpened
        {
            get => Model.IsOpened;
            set { Model.IsOpened = value; OnPropertyChanged(nameof(IsOpened)); }
        }

        public int ReceiptCount
        {
            get => Model.ReceiptCount;
            private set { Model.ReceiptCount = value; OnPropertyChanged(nameof(ReceiptCount)); }
        }

        public int PostponedReceiptCount
        {
            get => Model.PostponedReceiptCount;
            private set { Model.PostponedReceiptCount = value; OnPropertyChanged(nameof(PostponedReceiptCount)); }
        }

        public decimal ServiceInputedMoney
        {
            get => Model.ServiceInputedMoney;
            set { Model.ServiceInputedMoney = value; OnPropertyChanged(nameof(ServiceInputedMoney)); }
        }

        public decimal ServiceOutputedMoney
        {
            get => Model.ServiceOutputedMoney;
            set { Model.ServiceOutputedMoney = value; OnPropertyChanged(nameof(ServiceOutputedMoney)); }
        }

        public decimal CashAmount
        {
            get => Model.CashAmount;
            set { Model.CashAmount = value; OnPropertyChanged(nameof(CashAmount)); }
        }

        /// <summary>
        /// Set only in the constructor, so later changes to Model.Settings are not reflected here.
        /// </summary>
        public SettingsValues ParsedSettings { get; }

        //receipt status properties

        public CashRegisterState State
        {
            get => Model.CurrentState;
        }

        /// <summary>
        /// Builds a fresh RROState from the four state fields on every read, so changing the
        /// returned object does not touch Model.
        /// </summary>
        public RROState CompositeState =>
            new RROState(Model.CurrentState, Model.DocType, Model.PaymentMethod, Model.PaymentOrder);

        public Guid? CurrentReceipt
        {
            get => Model.CurrentReceiptID;
            private set => Model.CurrentReceiptID = value;
        }

        // operations service methods

        public void PerformServiceOperation(ServiceOperationType operationType, decimal operationSum)
        {
            // Any type other than Input is treated as an issue. Example: from a CashAmount of 500,
            // an input of 200 gives 700 and adds 200 to ServiceInputedMoney; an issue of 200 gives
            // 300 and adds 200 to ServiceOutputedMoney.
            if (operationType == ServiceOperationType.Input)
            {
                ServiceInputedMoney += operationSum;
                CashAmount += operationSum;
            }
            else
            {
                ServiceOutputedMoney += operationSum;
                CashAmount -= operationSum;
            }

            Persist();
        }

        /// <summary>
        /// Moves only the drawer cash and leaves the service totals alone: income adds
        /// operationSum, otherwise it is subtracted, and then the model is saved.
        /// </summary>
        public void PerformRegularOperation(bool income, decimal operationSum)
        {
            if (income)
            {
                CashAmount += operationSum;
            }
            else
            {
                CashAmount -= operationSum;
            }

            Persist();
        }

        /// <summary>
        /// Changes exactly one counter by one and saves: postponed selects PostponedReceiptCount,
        /// otherwise ReceiptCount is changed.
        /// </summary>
        public void ChangeReceiptCount(bool increase, bool postponed)
        {
            // increase closed or postponed receipt count
            if (increase)
            {
                if (postponed)
                {
                    PostponedReceiptCount++;
                }
                else
                {
                    ReceiptCount++;
                }
            }

            // decrease closed or postponed receipt count
            else
            {
                if (postponed)
                {
                    PostponedReceiptCount--;
                }
                else
                {
                    ReceiptCount--;
                }
            }

            Persist();
        }

        /// <summary>
        /// Zeroes counters and cash and returns the receipt state to Empty with undefined doc type
        /// and payment fields. It drops the current receipt before asking the store for the
        /// register's live state.
        /// </summary>
        public void Reset()
        {
            ReceiptCount = 0;
            PostponedReceiptCount = 0;
            CashAmount = decimal.Zero;
            ServiceInputedMoney = decimal.Zero;
            ServiceOutputedMoney = decimal.Zero;
            Model.CurrentState = CashRegisterState.Empty;
            Model.DocType = CashRegisterDocType.None;
            Model.PaymentMethod = PaymentStatus.Undefined;
            Model.PaymentOrder = PaymentOrder.Undefined;

            CurrentReceipt = null;

            Model.StateResponse = Store.GetRROState(Model.ID);
            // The register counts as open only when the store returned a state and its shift is
            // Opened; a null response leaves it closed.
            IsOpened = Model.StateResponse != null && Model.StateResponse.ShiftState == ShiftState.Opened;

            Persist();
        }

        public void Open()
        {
            IsOpened = true;

            Persist();
        }

        /// <summary>
        /// Drops the tracked receipt, returns to the empty state and saves.
        /// </summary>
        public void Clear()
        {
            ChangeCurrentReceipt(null);
            ChangeState(RROState.CreateEmptyState());

            Persist();
        }

        /// <summary>
        /// A receipt with undefined payment status puts the register into PrepareReceipt and any
        /// other status into BeforePay. The document type comes from the receipt's type and subtype
        /// through DocTypeConverter.
        /// </summary>
        public void ChangeReceipt(ReceiptViewModel receipt)
        {
            ChangeCurrentReceipt(receipt.ID);

            var state = receipt.PaymentStatus == PaymentStatus.Undefined ?
                CashRegisterState.PrepareReceipt :
                CashRegisterState.BeforePay;

            ChangeState(new RROState(state, DocTypeConverter.Convert(receipt.Type, receipt.SubType), receipt.PaymentStatus, receipt.PaymentOrder));

            Persist();
        }

        /// <summary>
        /// An empty GUID, or the ID already held, leaves CurrentReceipt unchanged; null is
        /// accepted, which is how Clear drops the receipt.
        /// </summary>
        private void ChangeCurrentReceipt(Guid? receiptID)
        {
            if (receiptID == Guid.Empty || receiptID == CurrentReceipt)
            {
                return;
            }

            CurrentReceipt = receiptID;
        }

        #region model level

        /// <summary>
        /// Unlike the other changes, this saves through UpdateState rather than the full upsert
        /// done by Persist.
        /// </summary>
        public void PersistState(RROState state)
        {
            ChangeState(state);
            rroEngine.UpdateState(Model);
        }

        /// <summary>
        /// Returns null while the register is Empty. Otherwise it loads the tracked receipt by ID
        /// or, with no ID, the current receipt of the manager's opened shift, and returns null when
        /// the engine finds no record.
        /// </summary>
        public ReceiptViewModel ResolveReceipt()
        {
            ReceiptViewModel receiptVM = null;

            if (Model.CurrentState == CashRegisterState.Empty)
            {
                receiptVM = null;
            }
            else if (CurrentReceipt.HasValue)
            {
                var receipt = receiptEngine.GetRecord(CurrentReceipt.Value);

                if (receipt != null)
                {
                    receiptVM = ReceiptViewModel.CreateReceipt(receipt);
                }
            }
            else
            {
                var receipt = receiptEngine.GetCurrentReceipt(manager.OpenedShift.ID);

                if (receipt != null)
                {
                    receiptVM = ReceiptViewModel.CreateReceipt(receipt);
                }
            }

            return receiptVM;
        }

        private void ChangeState(RROState state)
        {
            Model.SetState(state);
        }

        private void Persist()
        {
            UpsertModel();
        }

        private void UpsertModel()
        {
            rroEngine.UpsertRecord(Model);
        }

        /// <summary>
        /// Returns false when the register is closed and true when there is no receipt to send.
        /// Otherwise the receipt is chosen as in ResolveReceipt, without the Empty check, and the
        /// result of its Replace is returned.
        /// </summary>
        public bool SendReceiptToCashregister()
        {
            if (!IsOpened)
            {
                return false;
            }

            Receipt receipt;

            if (CurrentReceipt.HasValue)
            {
                receipt = receiptEngine.GetRecord(CurrentReceipt.Value);
            }
            else
            {
                receipt = receiptEngine.GetCurrentReceipt(manager.OpenedShift.ID);
            }

            if (receipt == null)
            {
                return true;
            }

            ReceiptViewModel receiptToSend = new ReceiptViewModel(receipt);

            return receiptToSend.Replace();
        }

        /// <summary>
        /// For example, with 9,999,000.00 in the drawer a receipt of 1,000.00 gives 10,000,000.00
        /// and is refused, while 999.99 is accepted.
        /// </summary>
        public bool CheckInitialSum(ReceiptViewModel receiptVM)
        {
            // Receipts that would take the drawer balance above 9,999,999.99 are refused with a
            // warning before registration; a balance of exactly 9,999,999.99 passes.
            if (CashAmount + receiptVM.Sum > 9999999.99M)
            {
                LANLARELMessageBox.ShowOK("Увага! Після реєстрації чека баланс готівки на касі буде перевищувати максимально допустимий. Необхідно здійснити службову видачу для уникнення подальшої помилкової реєстрації документів на ФСКО");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes when the payment has no cash part. Otherwise it refuses when the drawer holds
        /// less than the cash total, or when adding that total to the drawer goes below zero. For
        /// example, 100 in the drawer against a cash total of 150 is refused.
        /// </summary>
        public bool GotEnoughCash(PaymentInfo payment)
        {
            var cashPayment = payment[PaymentType.Cash];

            if (cashPayment == null)
            {
                return true;
            }

            if (CashAmount < cashPayment.TotalSum || CashAmount + cashPayment.TotalSum < 0)
            {
                LANLARELMessageBox.ShowOK("Увага! Недостатньо готівкових коштів в касі. Необхідно здійснити службове внесення готівки");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses a receipt's cash effect: the cash part of a sale and a service deposit are
        /// taken back out of the drawer, while the cash part of a return and a service issue are
        /// added back. Other subtypes move no cash.
        /// </summary>
        public void InvalidateReceipt(ReceiptViewModel receipt)
        {
            // Внесення коштів / Отримання коштів
            if (receipt.Type == LANLARELCheckDocumentType.SaleGoods)
            {
                switch (receipt.SubType)
                {
                    case LANLARELCheckDocumentSubType.ServiceDeposit:
                        PerformRegularOperation(false, receipt.Sum);
                        break;
                    case LANLARELCheckDocumentSubType.CheckGoods:
                        PerformRegularOperation(false, receipt.Payment.CashSum);
                        break;
                    case LANLARELCheckDocumentSubType.CheckReturn:
                        PerformRegularOperation(true, receipt.Payment.CashSum);
                        break;
                    case LANLARELCheckDocumentSubType.ServiceIssue:
                        PerformRegularOperation(true, receipt.Sum);
                        break;
                }
            }

            // clear state if it was processed receipt
            if (CurrentReceipt == receipt.ID)
            {
                // Clear runs only when the invalidated receipt is the tracked one, so invalidating
                // another receipt leaves the current state intact.
                Clear();
            }

            // The closed receipt count drops by one for every invalidated receipt, whatever its
            // type, and each step above saves separately.
            ChangeReceiptCount(false, false);
        }

        /// <summary>
        /// Only SaleGoods documents are handled: a sale adds its cash part to the drawer and a
        /// return removes it, and both raise the closed count by one. Card portions and other
        /// subtypes leave the drawer unchanged.
        /// </summary>
        public void HandleSoldReceipt(ReceiptViewModel receipt)
        {
            if (receipt.Type != LANLARELCheckDocumentType.SaleGoods)
            {
                return;
            }

            LANLARELCheckDocumentSubType operationType = receipt.SubType;
            decimal operationSum = receipt.Payment.CashSum;

            switch (operationType)
            {
                case LANLARELCheckDocumentSubType.CheckGoods:
                    PerformRegularOperation(true, operationSum);
                    ChangeReceiptCount(true, false);
                    break;
                case LANLARELCheckDocumentSubType.CheckReturn:
                    PerformRegularOperation(false, operationSum);
                    ChangeReceiptCount(true, false);
                    break;
            }
        }

        /// <summary>
        /// Acts only on service deposits and issues, using the receipt's full sum; the document
        /// type is not checked and the receipt counters do not change.
        /// </summary>
        public void HandlesServiceReceipt(ReceiptViewModel receipt)
        {
            LANLARELCheckDocumentSubType receiptType = receipt.SubType;

            switch (receiptType)
            {
                case LANLARELCheckDocumentSubType.ServiceDeposit:
                case LANLARELCheckDocumentSubType.ServiceIssue:
                    ServiceOperationType operationType = (receiptType == LANLARELCheckDocumentSubType.ServiceDeposit ? ServiceOperationType.Input : ServiceOperationType.Output);
                    decimal operationSum = receipt.Sum;

                    PerformServiceOperation(operationType, operationSum);
                    break;
            }
        }

        #endregion
    }
}
