/*
 * Edits a whole-receipt discount as either a percentage or a fixed sum. The base amount is
 * captured once from the receipt model's GeneralDiscountBaseSum. Every change to the method or the
 * amount recomputes the counterpart shown in CalculatedDiscount: the money for a percentage, or
 * the percentage for a sum. Switching the method clears the amount and the validation errors.
 * Confirm writes the method and amount back to the receipt, which is the only place this class
 * changes the receipt.
 */
namespace VELVARIA.ViewModels
{
    using System;
    using System.Windows;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Utils;
    using VELVARIA.Helpers.Commands;

    public class ReceiptDiscountViewModel : DialogViewModelBase
    {
        private ReceiptViewModel receipt;
        private DiscountType discountMethod;
        private decimal discountAmount;
        private decimal calculatedDiscount;
        private readonly decimal sumExceptManualDiscounts;
        private bool setZeroValueBtnVis;

        public ReceiptDiscountViewModel(ReceiptViewModel receipt)
        {
            this.receipt = receipt;

            // Captured once, so later changes to the receipt while the dialog is open move neither
            // the validation limit nor the conversion base.
            this.sumExceptManualDiscounts = receipt.Model.GeneralDiscountBaseSum;

            if (receipt.DiscountMethod.HasValue)
            {
                // Assigned to the field rather than the property so that the DiscountMethod
                // setter, which would zero the amount, does not run. DiscountAmount is then set
                // through its property and validated normally.
                discountMethod = receipt.DiscountMethod.Value;
                OnPropertyChanged(nameof(DiscountMethod));
                DiscountAmount = receipt.DiscountAmount;
                RefreshCalculatedDiscount();
            }
            else
            {
                // With no existing discount the dialog starts in sum mode with an amount of 0.
                discountMethod = DiscountType.Sum;
            }

            SetNullValueCommand = new RelayCommand(SetNullValue);
            okAction = Confirm;
        }

        public System.Windows.Input.ICommand SetNullValueCommand { get; }

        public bool SetZeroValueBtnVis
        {
            get => setZeroValueBtnVis;
            set { this.SetField(ref setZeroValueBtnVis, value);}
        }

        public int DiscountMethod
        {
            get
            {
                return (int)this.discountMethod;
            }

            set
            {
                var newMethods = (DiscountType)value;
                // SetField returns true only when the value actually changed, so choosing the same
                // method again keeps the entered amount.
                if (this.SetField(ref this.discountMethod, newMethods))
                {
                    this.RemoveAllErrors();
                    // The field is cleared directly so the old value is not validated under the
                    // new rules. The errors were already removed above, and the change
                    // notifications are raised by hand.
                    this.discountAmount = 0;
                    this.OnPropertyChanged(nameof(DiscountAmount));
                    this.RaiseErrorsChanged(nameof(DiscountAmount));
                    this.RefreshCalculatedDiscount();
                    // The returned digit count depends on the method, so the view is told to read
                    // it again.
                    this.OnPropertyChanged(nameof(IntegersNumber));
                }
            }
        }

        public decimal DiscountAmount
        {
            get
            {
                return this.discountAmount;
            }

            set
            {
                if (SetField(ref this.discountAmount, value))
                {
                    this.ValidateForm();
                    this.RefreshCalculatedDiscount();
                    // The clear button is visible only for a positive amount.
                    SetZeroValueBtnVis = value > 0;
                }
            }
        }

        public string CalculatedDiscount
        {
            get
            {
                return this.calculatedDiscount.UIStyleToD2();
            }
        }

        public int IntegersNumber
        {
            get
            {
                // Percent mode yields 3, enough for the value 100; sum mode yields 7.
                return this.discountMethod == DiscountType.Percent ? 3 : 7;
            }
        }

        private void RefreshCalculatedDiscount()
        {
            this.calculatedDiscount = 0;

            if (this.discountMethod == DiscountType.Percent)
            {
                this.calculatedDiscount = CalcHelper.CalcSumFromPercents(this.sumExceptManualDiscounts, this.discountAmount);
            }
            else
            {
                this.calculatedDiscount = CalcHelper.CalcPercentsFromSum(this.sumExceptManualDiscounts, this.discountAmount);
            }

            // CalculatedDiscount has no setter, so this notification is the only way the view
            // learns of the new value.
            this.OnPropertyChanged(nameof(CalculatedDiscount));
        }

        public bool Confirm()
        {
            try
            {
                this.receipt.SetDiscount(discountMethod, discountAmount);
            }
            catch(Exception ex)
            {
                // A failure from SetDiscount is shown to the user, but the method still returns
                // true.
                LANLARELMessageBox.Show(ex.Message);
            }
            return true;
        }    

        /// <summary>
        /// Each rule adds or removes only its own message, so one rule never clears another's
        /// error. The amount must not be negative. Percent mode caps it at 100 inclusive. Sum mode
        /// caps it at the captured base, e.g. with a base of 250.00, 250.01 is rejected and 250.00
        /// is accepted.
        /// </summary>
        protected override void ValidateForm()
        {
            string itemName = nameof(this.DiscountAmount);

            if (discountAmount < 0)
                this.AddError(itemName, "Значення повинне бути більше нуля");
            else
                this.RemoveError(itemName, "Значення повинне бути більше нуля");

            if (discountMethod == DiscountType.Percent)
            {
                if (discountAmount > 100)
                    this.AddError(itemName, "Знижка повина бути у проміжку між 0 та 100 включно");
                else
                    this.RemoveError(itemName, "Знижка повина бути у проміжку між 0 та 100 включно");
            }
            else
            {
                if (discountAmount > this.sumExceptManualDiscounts)
                    this.AddError(itemName, "Знижка повина бути менше або рівна сумі по товарам");
                else
                    this.RemoveError(itemName, "Знижка повина бути менше або рівна сумі по товарам");
            }            
        }

        private void SetNullValue()
        {
            // Goes through the property so that validation, recalculation and the button
            // visibility all update.
            DiscountAmount = 0;
        }
    }
}
