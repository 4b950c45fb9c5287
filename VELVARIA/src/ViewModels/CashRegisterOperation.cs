/*
 * Base for view models that show one step of a cash register operation on a receipt. The
 * constructor captures the current cash register from MainHelper, and State is read from the
 * navigator on every access. Subclasses call UpdateOperation after a state change so that bound
 * commands and the receipt title are evaluated again. Validate and Dispose default to accepting
 * and to doing nothing.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.UC.ReceiptControls;
using VELVARIA.ViewModels.CashRegister;
using System;

namespace VELVARIA.ViewModels
{
    /// <summary>
    /// View part of realization to use CashRegisterOperation
    /// </summary>
    public interface IHasReceipt
    {
        ReceiptViewModel ReceiptVM { get; }
    }

    public abstract class CashRegisterOperation : ViewModelBase, IHasReceipt, IDisposable
    {
        protected readonly ReceiptState receiptState;

        protected ICashRegisterNavigator navigator;
        protected RROViewModel cashRegister;

        protected CashRegisterOperation(ICashRegisterNavigator navigator, ReceiptState receiptState)
        {
            cashRegister = MainHelper.Instance.CurrentCashRegister;
            this.navigator = navigator;
            this.receiptState = receiptState;
        }

        public string ReceiptName
        {
            get
            {
                string numReceipt = ReceiptVM?.Number;

                // Return documents get the expense-receipt title and every other document type
                // gets the settlement title. A missing receipt leaves the number blank.
                if (State.DocType == CashRegisterDocType.Return)
                {
                    return $"Видатковий чек № {numReceipt}";
                }
                else
                {
                    return $"Розрахунки по чеку № {numReceipt}";
                }
            }
        }

        public virtual ReceiptViewModel ReceiptVM => receiptState.Receipt;

        protected Core.Models.Domain.CashRegister.ICashRegisterState State => navigator.State;

        public virtual void UpdateOperation()
        {
            // Makes WPF query CanExecute again on every bound command.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            OnPropertyChanged("ReceiptName");
            OnPropertyChanged("ReceiptVM");
        }

        public virtual void Dispose() { }

        public virtual bool Validate() { return true; }
    }
}
