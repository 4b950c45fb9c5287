/*
 * Edits the discount for an amount held in a shared DecimalViewModel, either as money or as a
 * percentage. Each input is validated against the amount's Sum in its setter, and the percentage
 * is converted to money as it changes. OK is enabled only while there are no errors. OkAction
 * writes the value of the selected tab into the shared DecimalViewModel's DiscountSum, which is
 * how the caller receives the result.
 */
namespace VELVARIA.ViewModels
{
    using VELVARIA.Core.Utils;
    using VELVARIA.Helpers;
    using VELVARIA.Helpers.Commands;
    using VELVARIA.MainHelpers;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Passed in by the caller, which sets Sum and DiscountSum; the dialog overwrites DiscountSum
    /// on OK.
    /// </summary>
    public class DecimalViewModel
    {
        public decimal Sum { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal DiscountPersents { get; set; }
    }

    public class SetDiscountViewModel : DialogViewModelBase
    {
        private decimal discountMoney;
        private decimal discountPercents;
        private DecimalViewModel decVM;
        private bool setZeroValueBtnVis;
        private bool setZeroPercBtnVis;

        public SetDiscountViewModel(DecimalViewModel decVM)
        {
            this.decVM = decVM;

            // The money input starts from the existing discount, while the percentage starts at 0.
            DiscountMoney = this.decVM.DiscountSum;

            // The can-execute check reads HasErrors each time, so an error in either input
            // disables OK.
            OkActionCommand = new RelayCommand(() => !HasErrors, OkAction);

            SetNullValueCommand = new RelayCommand(SetNullValue);
            SetZeroPercCommand = new RelayCommand(SetNullPerc);
        }

        public ICommand OkActionCommand { get; }
        public ICommand SetNullValueCommand { get; }

        public ICommand SetZeroPercCommand { get; }

        public TabItem SelectedTabItem { get; set; }

        public bool SetZeroPercBtnVis
        {
            get => setZeroPercBtnVis;
            set { this.SetField(ref setZeroPercBtnVis, value); }
        }

        public bool SetZeroValueBtnVis
        {
            get => setZeroValueBtnVis;
            set { this.SetField(ref setZeroValueBtnVis, value); }
        }

        public decimal DiscountMoney
        {
            get => discountMoney;
            set
            {
                // Validation runs before SetField and on every set, even when the value is
                // unchanged. With Sum 100, a value of 120 is flagged and 100 is accepted.
                if (value > decVM.Sum)
                    AddError(nameof(DiscountMoney), "Знижка не повинна перевищувати суму товара");
                else
                    RemoveError(nameof(DiscountMoney), "Знижка не повинна перевищувати суму товара");
                SetZeroValueBtnVis = value > 0;
                this.SetField(ref discountMoney, value);
            }
        }

        public decimal DiscountMoneyFromPercents
        {
            get;
            set;
        }

        public decimal DiscountPercents
        {
            get => discountPercents;
            set
            {
                if (this.SetField(ref discountPercents, value))
                {
                    // DiscountMoneyFromPercents is an auto-property without its own notification,
                    // so the view is notified by hand after the recalculation.
                    DiscountMoneyFromPercents = CalcHelper.CalcSumFromPercents(decVM.Sum, value);
                    OnPropertyChanged(nameof(DiscountMoneyFromPercents));
                    // The limit is checked on the converted money rather than the percentage, so
                    // the cap is Sum itself.
                    if (DiscountMoneyFromPercents > decVM.Sum)
                        AddError(nameof(DiscountPercents), "Знижка не повинна перевищувати суму товара");
                    else
                        RemoveError(nameof(DiscountPercents), "Знижка не повинна перевищувати суму товара");
                    SetZeroPercBtnVis = value > 0;
                }
            }
        }

        private void SetNullPerc()
        {
            DiscountPercents = 0;
        }

        private void SetNullValue()
        {
            DiscountMoney = 0;
        }

        private void OkAction()
        {
            // Reads the Tag of the tab the view has bound here. Any tab whose Tag is not
            // "DiscountMoneyTab" takes the amount derived from the percentage.
            if (SelectedTabItem.Tag.ToString() == "DiscountMoneyTab")
                decVM.DiscountSum = DiscountMoney;
            else
                decVM.DiscountSum = DiscountMoneyFromPercents;
            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
        }
    }


}
