/*
 * Lets the user split a receipt's payment into one of three modes (prepayment, partial payment or
 * after-payment) and writes the chosen amounts to the receipt model. The constructor reads the
 * receipt's total and its current payment order, refills the matching fields, then builds the
 * apply command. Each sum setter and the mode setter call RecalcAndValidate. It recomputes
 * RemainderSum from the captured total and runs the validator for the active mode. The command's
 * can-execute check then reads HasErrors and the active mode's fields. ApplyPartPayment passes the
 * values to the model method for that mode, rebinds the receipt's sums and closes the dialog when
 * the model accepts them.
 */
using VELVARIA.Core.Utils;
using VELVARIA.Helpers.Commands;
using System;
using System.Windows.Input;
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels
{
    /// <summary>
    /// Dialog for the three split-payment modes; each mode has its own tab and field pair, and
    /// every input change recalculates the remainder and revalidates.
    /// </summary>
    public class SelectPartPaymentViewModel : DialogViewModelBase
    {
        public string Title { get => "Умови оплати"; }

        /// <summary>
        /// Each Show...PlaceHolder flag is true while its sum is zero or negative. The sum setters
        /// do not recompute these flags; only the Check... methods below do, except that the two
        /// prepayment setters refresh each other's flag.
        /// </summary>
        public bool ShowFinalPaymentSumPlaceHolder
        {
            get => showFinalPaymentSumPlaceHolder;
            set => SetField(ref showFinalPaymentSumPlaceHolder, value);
        }
        public bool ShowBeforePaymentSumPlaceHolder
        {
            get => showBeforePaymentSumPlaceHolder;
            set => SetField(ref showBeforePaymentSumPlaceHolder, value);
        }

        public bool ShowNextPaymentSumPlaceHolder
        {
            get => showNextPaymentSumPlaceHolder;
            set => SetField(ref showNextPaymentSumPlaceHolder, value);
        }

        public bool ShowPreviouslyPaymentSumPlaceHolder
        {
            get => showPreviouslyPaymentSumPlaceHolder;
            set => SetField(ref showPreviouslyPaymentSumPlaceHolder, value);
        }

        public bool ShowPrepaymentSumPlaceHolder
        {
            get => showPrepaymentSumPlaceHolder;
            set => SetField(ref showPrepaymentSumPlaceHolder, value);
        }
        public bool ShowPrepaymentPercentPlaceHolder
        {
            get => showPrepaymentPercentPlaceHolder;
            set => SetField(ref showPrepaymentPercentPlaceHolder, value);
        }

        /// <summary>
        /// Edits are applied to the receipt model only through ApplyPartPayment, never directly
        /// from field setters.
        /// </summary>
        private ReceiptViewModel _receipt;
        /// <summary>
        /// Prepayment sum and percent are kept as a pair: writing either one through its property
        /// recomputes the other from totalSum.
        /// </summary>
        private decimal? prepaymentSum = 0;
        private decimal? prepaymentPercent = 0;

        /// <summary>
        /// totalSum is the figure every remainder and validation check compares against.
        /// remainderSum is derived in RecalcAndValidate and is never read from the receipt.
        /// </summary>
        private decimal? totalSum = 0;
        private decimal? remainderSum = 0;
        /// <summary>
        /// Tab index 0, 1 and 2 match prepayment, partial and after-payment, as the constructor
        /// sets them. The SelectedtabIndex setter does not change SelectedType.
        /// </summary>
        private int selectedTabIndex;
        private decimal? previouslyPaymentSum = 0;
        private decimal? nextPaymentSum = 0;
        private decimal? nextPaymentPercent = 0;
        private decimal? beforePaymentSum = 0;
        private decimal? finalPaymentSum = 0;
        /// <summary>
        /// Fiscal number of the earlier prepayment receipt, passed to the model in partial and
        /// after-payment modes. Its setter triggers no recalculation or validation.
        /// </summary>
        private string prepaymentReceiptFiscalNumber = String.Empty;
        /// <summary>
        /// Also stays the mode when the receipt's payment order matches none of the three branches
        /// in the constructor, in step with the default tab index 0.
        /// </summary>
        private PartPaymentType selectedType = PartPaymentType.PartPayPrepayment;

        private bool showPrepaymentSumPlaceHolder = true;
        private bool showPrepaymentPercentPlaceHolder = true;

        private bool showPreviouslyPaymentSumPlaceHolder = true;

        private bool showNextPaymentSumPlaceHolder = true;
        private bool showBeforePaymentSumPlaceHolder = true;
        private bool showFinalPaymentSumPlaceHolder = true;

        public SelectPartPaymentViewModel(ReceiptViewModel receipt)
        {
            _receipt = receipt;
            // Total is captured once at construction; later receipt changes are not reflected in
            // remainder or validation.
            totalSum = _receipt.TotalSumWithDiscount;

            // Restores the dialog from the receipt's current payment order so reopening shows the
            // previously applied values and tab.
            if (_receipt.Model.PaymentOrder == PaymentOrder.PartPayPrepayment)
            {
                SelectedType = PartPaymentType.PartPayPrepayment;
                SelectedtabIndex = 0;
                // Goes through the property rather than the field, so the percent and its
                // placeholder flag are derived from the stored sum as well.
                PrepaymentSum = _receipt.Model.PartPaySum;
            }
            else if (_receipt.Model.PaymentOrder == PaymentOrder.PartPayPartial)
            {
                SelectedType = PartPaymentType.PartPayPartial;
                SelectedtabIndex = 1;

                // The earlier amount comes from the receipt view model's Prepayment, while the
                // current amount and the fiscal number come from the model.
                PreviouslyPaymentSum = receipt.Prepayment;
                NextPaymentSum = _receipt.Model.PartPaySum;
                PrepaymentReceiptFiscalNumber = _receipt.Model.PartPayOrdPrePayNum;
            }
            else if (_receipt.Model.PaymentOrder == PaymentOrder.PartPayAfterpayment)
            {
                SelectedType = PartPaymentType.PartPayAfterpayment;
                SelectedtabIndex = 2;

                BeforePaymentSum = receipt.Prepayment;
                FinalPaymentSum = _receipt.Model.PartPaySum;
                PrepaymentReceiptFiscalNumber = _receipt.Model.PartPayOrdPrePayNum;
            }

            // для всех полей, которые должны отображать placeholder
            CheckPlaceholders();
            // The first delegate is the can-execute check and the second the action, so Apply
            // stays disabled until CanWeApply passes.
            ApplyPartPaymentCommand = new RelayCommand(() => CanWeApply(), () => ApplyPartPayment());
        }

        public ICommand ApplyPartPaymentCommand { get; }

        public decimal? FinalPaymentSum
        {
            get => finalPaymentSum;
            set
            {
                // Each sum setter recalculates only when SetField returns true, so assigning the
                // value a field already holds leaves errors and remainder untouched.
                if (SetField(ref finalPaymentSum, value))
                    RecalcAndValidate();
            }
        }

        public void CheckShowFinalPaymentSumPlaceHolder()
        {
            // A null sum compares false, so a null field hides the placeholder just like a
            // positive one.
            ShowFinalPaymentSumPlaceHolder = finalPaymentSum <= 0 ? true : false;
        }

        public decimal? BeforePaymentSum { get => beforePaymentSum;
            set
            {
                if (SetField(ref beforePaymentSum, value))
                    RecalcAndValidate();
            }
        }

        public void CheckShowBeforePaymentSumPlaceHolder()
        {
            ShowBeforePaymentSumPlaceHolder = beforePaymentSum <= 0 ? true : false;
        }

        public int SelectedtabIndex
        {
            get => selectedTabIndex;
            set
            {
                SetField(ref selectedTabIndex, value);
            }
        }

        public string PrepaymentReceiptFiscalNumber
        {
            get => prepaymentReceiptFiscalNumber; set => SetField(ref prepaymentReceiptFiscalNumber, value);
        }

        public decimal? NextPaymentPercent { get => nextPaymentPercent; set => SetField(ref nextPaymentPercent, value); }


        public decimal? NextPaymentSum
        {
            get => nextPaymentSum;
            set
            {
                if (SetField(ref nextPaymentSum, value))
                    RecalcAndValidate();
            }
        }

        public void CheckPlaceholderNextPaymentSum()
        {
            ShowNextPaymentSumPlaceHolder = nextPaymentSum <= 0 ? true : false;
        }

        public decimal? PreviouslyPaymentSum
        {
            get => previouslyPaymentSum;
            set
            {
                if (SetField(ref previouslyPaymentSum, value))
                    RecalcAndValidate();
            }
        }

        public void CheckPlaceholderPreviouslyPaymentSum()
        {
            ShowPreviouslyPaymentSumPlaceHolder = previouslyPaymentSum <= 0 ? true : false;
        }

        // 3 варіанта розрахунків при частковій оплаті
        public PartPaymentType SelectedType
        {
            get => selectedType;
            set
            {
                if (SetField(ref selectedType, value))
                    RecalcAndValidate();
            }
        }
        /// <summary>
        /// Can go negative when the entered sums exceed the total. For example, total 1000 and
        /// prepayment 1200 give -200, and the validators report the overrun as an error of its own.
        /// </summary>
        public decimal? RemainderSum { get => remainderSum; set => SetField(ref remainderSum, value); }
        public decimal? PrepaymentSum
        {
            get => prepaymentSum;
            set
            {
                // On a change, the percent is recomputed from totalSum by writing its backing
                // field rather than the property. That keeps the percent setter from firing and
                // converting back into a sum. The view is then notified by hand through
                // OnPropertyChanged.
                if (SetField(ref prepaymentSum, value))
                {
                    // перевірка на колі
                    prepaymentPercent = CalcHelper.CalcPercentsFromSum(totalSum, PrepaymentSum);
                    OnPropertyChanged(nameof(PrepaymentPercent));

                    // Must run after the percent is updated, so validation and remainder see a
                    // consistent pair.
                    RecalcAndValidate();

                    // Only the derived field's flag is refreshed here. The flag of the field being
                    // edited is left to CheckPlaceholderPrepaymentSum.
                    CheckPlaceholderPrepaymentPercent();
                }
            }
        }

        public void CheckPlaceholderPrepaymentSum()
        {
            ShowPrepaymentSumPlaceHolder = prepaymentSum <= 0 ? true : false;
        }

        public decimal? PrepaymentPercent {
            get => prepaymentPercent;
            set
            {
                // The same pattern in reverse: the sum is derived from the percent through its
                // backing field, and its change notification is raised explicitly so the two
                // setters never call each other.
                if (SetField(ref prepaymentPercent, value))
                {
                        // перевірка на колі
                        prepaymentSum = CalcHelper.CalcSumFromPercents(totalSum, prepaymentPercent);
                        OnPropertyChanged(nameof(PrepaymentSum));

                        RecalcAndValidate();

                        CheckPlaceholderPrepaymentSum();
                }
            }
        }
        public void CheckPlaceholderPrepaymentPercent()
        {
            ShowPrepaymentPercentPlaceHolder = prepaymentPercent <= 0 ? true : false;
        }
        /// <summary>
        /// Refreshes all six flags in one call. The constructor uses it after restoring values from
        /// the receipt.
        /// </summary>
        public void CheckPlaceholders()
        {
            CheckPlaceholderPrepaymentSum();
            CheckPlaceholderPrepaymentPercent();
            CheckPlaceholderPreviouslyPaymentSum();
            CheckPlaceholderNextPaymentSum();
            CheckShowBeforePaymentSumPlaceHolder();
            CheckShowFinalPaymentSumPlaceHolder();
        }

        private void RecalcAndValidate()
        {
            // Errors are cleared and the remainder reset first so switching modes never leaves
            // errors or a remainder from another tab.
            RemoveAllErrors();
            RemainderSum = 0;

            if (SelectedType == PartPaymentType.PartPayPrepayment)
            {
                // Remainder stays zero until something is entered; with total 1000 and prepayment
                // 300 it becomes 700.
                if (PrepaymentSum > 0)
                {
                    RemainderSum = totalSum - PrepaymentSum;
                }

                // The validator runs whether or not the remainder was set, so a sum above the
                // total is still flagged.
                ValidatePrepaymentFields();
            }
            else if (SelectedType == PartPaymentType.PartPayPartial)
            {
                // If either operand is null the sum is null and the remainder stays zero.
                var sum = NextPaymentSum + PreviouslyPaymentSum;

                if (sum > 0)
                {
                    // Example: total 1000, previously paid 400, next 250 gives remainder 350.
                    RemainderSum = totalSum - (NextPaymentSum + PreviouslyPaymentSum);
                }

                ValidatePartialPaymentFields();
            }
            else if (SelectedType == PartPaymentType.PartPayAfterpayment)
            {
                // Same null and zero handling as the partial branch. For example, total 1000,
                // before 600 and final 400 give remainder 0, the only outcome
                // ValidateFinalPaymentFields accepts once either sum is non-zero.
                var sum = FinalPaymentSum + BeforePaymentSum;
  
                if (sum > 0)
                {
                    RemainderSum = totalSum - (FinalPaymentSum + BeforePaymentSum);
                }

                ValidateFinalPaymentFields();
            }
        }

        private void ApplyPartPayment()
        {
            // Model exceptions are shown to the user and the dialog stays open; sums are rebound
            // only when no exception occurred.
            bool result = false;
            try
            {
                // A mode outside the three returns before any model call, which skips the rebind
                // and leaves the dialog open.
                if (SelectedType == PartPaymentType.PartPayPrepayment)
                    result = _receipt.Model.SetPartPayPrepayment(PrepaymentSum);
                else if (SelectedType == PartPaymentType.PartPayPartial)
                    result = _receipt.Model.SetPartPayPartial(NextPaymentSum, PreviouslyPaymentSum,
                        PrepaymentReceiptFiscalNumber);
                else if (SelectedType == PartPaymentType.PartPayAfterpayment)
                    result = _receipt.Model.SetPartPayAfterpayment(FinalPaymentSum, BeforePaymentSum,
                        PrepaymentReceiptFiscalNumber);
                else
                    return;
            }
            catch (Exception e)
            {
                LANLARELMessageBox.Show(e.Message);
                return;
            }

            // Runs whether the model returned true or false, so the receipt's sums are refreshed
            // even when the dialog stays open.
            _receipt.RebindSum();
            // The dialog closes only when the model accepted the values.
            if (result)
                OkCommand?.Execute(null);
        }

        private void ValidatePrepaymentFields()
        {
            // Each validator clears errors itself as well, so it starts from an empty error set
            // whichever path calls it.
            RemoveAllErrors();

            // Lifted comparisons with null already yield false, so the null checks only make the
            // intent explicit.
            if (totalSum < prepaymentSum && totalSum != null && prepaymentSum != null)
            {
                // Example: total 500 with prepayment 600 puts this error on PrepaymentSum, while a
                // prepayment equal to the total passes.
                AddError(nameof(PrepaymentSum), "Сума передплати не може бути більшою за суму чека");
                return;
            }
        }

        private void ValidatePartialPaymentFields()
        {
            RemoveAllErrors();

            // Checks stop at the first single-field error, so the combined-sum error appears only
            // when each part alone fits.
            if (PreviouslyPaymentSum > totalSum && PreviouslyPaymentSum != null && totalSum != null)
            {
                AddError(nameof(PreviouslyPaymentSum), "Сума раніше отриманих оплат не може бути більшою за суму чека");
                return;
            }
            else if (NextPaymentSum > totalSum && NextPaymentSum != null && totalSum != null)
            {
                AddError(nameof(NextPaymentSum), "Сума чергової сплати не може бути більшою за суму чека");
                return;
            }

            var sum = PreviouslyPaymentSum + NextPaymentSum;
            if (sum > totalSum && sum != null && totalSum != null)
            {
                // Example: total 1000 with previously 600 and next 500 passes both single checks
                // but sums to 1100, so both fields get the same message. This mode accepts a
                // combined sum below the total.
                AddError(nameof(PreviouslyPaymentSum), "Загальна сума отриманої оплати та чергової сплати перевищує суму по чеку. Введіть коректні значення");
                AddError(nameof(NextPaymentSum), "Загальна сума отриманої оплати та чергової сплати перевищує суму по чеку. Введіть коректні значення");
            }
        }

        private void ValidateFinalPaymentFields()
        {
            RemoveAllErrors();

            if (BeforePaymentSum > totalSum && BeforePaymentSum != null && totalSum != null)
            {
                AddError(nameof(BeforePaymentSum), "Сума раніше отриманих оплат не може бути більшою за суму чека");
                return;
            }
            else if (FinalPaymentSum > totalSum && FinalPaymentSum != null && totalSum != null)
            {
                AddError(nameof(FinalPaymentSum), "Сума остаточного розрахунку не може бути більшою за суму чека");
                return;
            }

            var sum = FinalPaymentSum + BeforePaymentSum;
            if (sum > totalSum && sum != null && totalSum != null)
            {
                string error = "Загальна сума отриманої оплати та остаточного розрахунку перевищує суму по чеку. Введіть коректні значення";
                AddError(nameof(BeforePaymentSum), error);
                AddError(nameof(FinalPaymentSum), error);
                return;
            }
            else if (FinalPaymentSum != 0 || BeforePaymentSum != 0)
            {
                var sumPaymentToCheck =  FinalPaymentSum + BeforePaymentSum;
                // After-payment must settle the whole receipt. Total 1000 with before 400 and
                // final 500 leaves 100 and puts this error under RemainderSum. When both sums are
                // zero the outer test fails, so an untouched form shows no error.
                if (sumPaymentToCheck < totalSum && sumPaymentToCheck != null && totalSum != null)
                {
                    var errormes = "При остаточному розрахунку сума залишку до сплати не може бути більшою 0,00 грн";
                    AddError(nameof(RemainderSum), errormes);
                }
            }
        }

        /// <summary>
        /// In after-payment mode &amp;&amp; binds tighter than ||, so a zero final payment blocks
        /// applying unless the remainder is exactly zero and the before-payment sum is non-zero.
        /// For example, total 1000, before 1000 and final 0 give remainder 0 and may apply, while
        /// before 0 and final 0 may not. A null remainder counts as non-zero in the first test, and
        /// null before or remainder count as zero in the second.
        /// </summary>
        private bool CanWeApply()
        {
            // Validation errors block applying, and so does a zero amount in the active mode.
            if (HasErrors) return false;

            // Prepayment needs a non-zero sum. Partial mode needs a non-zero next payment and a
            // fiscal number together.
            if (SelectedType == PartPaymentType.PartPayPrepayment && PrepaymentSum == 0)
                return false;
            else if (SelectedType == PartPaymentType.PartPayPartial
                && (NextPaymentSum == 0 || String.IsNullOrEmpty(PrepaymentReceiptFiscalNumber)))
                return false;
            else if (SelectedType == PartPaymentType.PartPayAfterpayment)
            {
                // проверяем на два возможных нуля
                if (FinalPaymentSum == 0)
                    if (RemainderSum != 0 || (BeforePaymentSum ?? 0) == 0 && (RemainderSum ?? 0) == 0)
                        return false;

                // Partial and final modes both require the prepayment receipt's fiscal number.
                if (String.IsNullOrEmpty(PrepaymentReceiptFiscalNumber))
                    return false;
            }

            // Reached only when there are no validation errors and every check above passed for
            // the active mode.
            return true;
        }
    }
}
