/*
 * Holds the receipt that the cash register screens work on and tells listeners when it is swapped.
 * The constructor either takes a given receipt and passes it to the register, or asks the register
 * to resolve one. CreateReceipt and CancelReceipt replace the receipt through the private setter,
 * which raises ReceiptChanged. Dispose saves a receipt that is still being prepared.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.CashRegister;
using System;

namespace VELVARIA.ViewModels.CashRegister
{
    public class ReceiptStateChangedArgs : EventArgs
    {
        public ReceiptStateChangedArgs(ReceiptViewModel receipt)
        {
            Receipt = receipt;
        }

        public ReceiptViewModel Receipt { get; }
    }

    public class ReceiptState : IDisposable, IReceiptState
    {
        public event EventHandler<ReceiptStateChangedArgs> ReceiptChanged;

        public ReceiptState(RROViewModel cashRegister, ReceiptViewModel viewModel)
        {
            this.cashRegister = cashRegister;
            if (viewModel == null)
            {
                // If there is no register either, Receipt stays null.
                this.receipt = cashRegister?.ResolveReceipt();
            }
            else
            {
                this.receipt = viewModel;
                cashRegister?.ChangeReceipt(this.receipt);
            }
        }

        private ReceiptViewModel receipt;
        public ReceiptViewModel Receipt
        {
            get => receipt;
            private set
            {
                // The event fires only when a different instance is set; setting the same receipt
                // again raises nothing.
                if (!ReferenceEquals(receipt, value))
                {
                    receipt = value;
                    ReceiptChanged?.Invoke(this, new ReceiptStateChangedArgs(receipt));
                }
            }
        }

        private RROViewModel cashRegister;
        /// <summary>
        /// With no receipt the comparison is null against Undefined, so Payed is true.
        /// </summary>
        public bool Payed => receipt?.PaymentStatus != PaymentStatus.Undefined;

        public bool HasSales => receipt?.HasSales ?? false;

        public bool HasParent => receipt?.HasParent ?? false;

        public bool CreateReceipt(CashRegisterDocType type, PaymentOrder paymentOrder)
        {
            if (this.receipt != null)
            {
                // A receipt without sales is cancelled. One with sales must be replaced, and if
                // Replace returns false the current receipt is kept and false is returned.
                if (!this.receipt.HasSales)
                {
                    this.receipt.Cancel();
                }
                else if (!this.receipt.Replace())
                {
                    return false;
                }
            }

            var receipt = ReceiptViewModel.CreateReceipt(type, paymentOrder);
            // The new receipt is saved before it becomes Receipt, so ReceiptChanged listeners get
            // a saved instance.
            receipt.Save();
            this.Receipt = receipt;
            return true;
        }

        public bool CancelReceipt()
        {
            // Requires a current receipt. Afterwards Receipt is null, and ReceiptChanged reports
            // null.
            this.Receipt.Cancel();
            this.Receipt = default;
            return true;
        }

        public void Dispose()
        {
            // Any exception from saving is caught and dropped, so Dispose does not throw from this
            // point.
            try
            {
                if(this.receipt?.Status == DocumentStatus.Preparing)
                {
                    this.receipt.Save();
                }
            }
            catch(Exception)
            {
            }
        }
    }
}
