/*
 * Wraps one receipt Operation for display and editing. Getters format its quantity, price,
 * discount, sum and rate letters, while setters write quantity, price, comment and discounts back
 * into the Operation and call its RecalcSum. The constructor subscribes to the Operation's
 * PositionRecalced event, so each recalculation refreshes the derived percent and the discount and
 * sum bindings. Excise stamps are held as a collection of child view models built from the
 * Operation's comma-separated stamp string and joined back by ExciseStampStr. Return positions
 * keep the quantity and discount seen at construction and pass them to RecalcSum, raising
 * OnPositionPropertyChanged with the vendor code when their state changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VELVARIA.Core;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;

using VELVARIA.ViewModels.Common;
using VELVARIA.Core.Utils;

namespace VELVARIA.ViewModels
{
	public class ReceiptPositionViewModel : ViewModelBase
	{
        /// <summary>
        /// Goods with this status have no price yet; the constructor and UpdateView use it to
        /// choose between the price input and the entered-price display.
        /// </summary>
        private const int WaitingForPriceStatus = GoodsStatus.Temp;

		/// <summary>
		/// Percent shown to the user; SetPercents fills it from the Operation, and DiscountToEnter
		/// writes user input through to the Operation.
		/// </summary>
		private decimal discountToEnter;
        /// <summary>
        /// Set from outside; when true, QuantityToEnter skips the warning about a discount larger
        /// than the price.
        /// </summary>
        public bool IsTheMostPopularPosition;
        /// <summary>
        /// Set from outside; switches QuantityString, QuantityToEnter and stamp removal to the
        /// return rules.
        /// </summary>
        public bool IsReturnPosition;
        /// <summary>
        /// Zero makes DisplayQuantity print the raw decimal; any other value uses the three-decimal
        /// format. The constructor sets it to 3.
        /// </summary>
        private int quantityNumberOfDecimals;
        /// <summary>
        /// Cache for IsNeedToScanExciseStamp; the getter only ever sets it to true.
        /// </summary>
        private bool isNeedToScanExciseStamp;
        private bool isVisibleExciseStamps;
        private bool isEditable;
        /// <summary>
        /// Loaded lazily by the Receipt property; it stays null while loading fails.
        /// </summary>
        private Receipt _receipt;
        private bool isEmptyExciseStamp;
        private bool isActiveReturnPosition;
        private ObservableCollection<ExciseStampViewModel> exciseStamps = new ObservableCollection<ExciseStampViewModel>();
        private bool showInputPrice;
        private bool showEnterdePrice = true;

        /// <summary>
        /// Quantity and discount sum captured in the constructor before any edit; return positions
        /// pass them to RecalcSum as the starting point.
        /// </summary>
        private decimal? startQuantity;
        private decimal? startDiscount;

        public ICommand MinusQuantityCommand { get; }
        public ICommand PlusQuantityCommand { get; }
        public ICommand SetDiscountCommand { get; }
        public ICommand AddNewExciseCommand { get; }
        public ICommand RemoveExciseCommand { get; }

        /// <summary>
        /// Returns false only when at least one stamp row exists and every row is blank; with no
        /// rows, or with any filled row, it returns true.
        /// </summary>
        public bool IsExcisePositionsEmpty
        {
            get
            {
                bool res = false;
                if (!IsNeedToScanExciseStamp)
                {
                    res = false;
                }
                if (ExciseStamps != null
                    && ExciseStamps.Count > 0)
                {
                    if (ExciseStamps.Where(e => string.IsNullOrWhiteSpace(e.Stamp)).Count() == ExciseStamps.Count)
                    {
                        res = true;
                    }
                }
                return !res;
            }
        }
        public Guid GoodsID
        {
            get
            {
                return this.Unit.ID;
            }
        }

        /// <summary>
        /// Shows exactly when the quantity is not editable, so the label and the editor swap; the
        /// IsEditabled setter raises this property's change.
        /// </summary>
        public bool ShowQuantityLabel
        {
            get
            {
                return !this.IsEditabled;
            }
        }

        public ReceiptPositionViewModel(Operation operation)
        {
            Operation = operation;
            // Each recalculation raised by the Operation refreshes the percent and the sum
            // bindings through OnPositionRecalced.
            Operation.PositionRecalced += OnPositionRecalced;
            QuantityNumberOfDecimals = 3;

            RemoveExciseCommand = new RelayCommand(x => RemoveExciseStampByValue(x));
            AddNewExciseCommand = new RelayCommand(x => AddNewExcise());
            SetDiscountCommand = new RelayCommand(x => SetDiscount(x));
            MinusQuantityCommand = new RelayCommand(x => MinusQuntity());
            PlusQuantityCommand = new RelayCommand(x => PlusQuantity());
            // Runs before any binding reads DiscountToEnter, which would otherwise show zero for a
            // loaded custom discount.
            SetPercents();

            // Taken after loading and before any user edit, so return recalculations compare
            // against the loaded values.
            startQuantity = Operation.Quantity;
            startDiscount = Operation.DiscountSum;

            // For a position without a price, the price input appears only when no discount
            // exists. The ShowInputPrice setter already sets ShowEnteredPrice to the opposite, and
            // the next line writes that same value.
            if (Unit.Status == WaitingForPriceStatus)
            {
                ShowInputPrice = !HasDiscount;
                ShowEnteredPrice = HasDiscount;
            }
            if (!string.IsNullOrEmpty(Operation.ExciseStamps))
            {
                // Spaces are removed before splitting, so "A, B," gives the pieces "A", "B" and an
                // empty one; the empty piece still adds a row, left blank by AddNewExciseStamp.
                string[] stamps = Operation.ExciseStamps.Replace(" ", "").Split(',');
                if (stamps != null)
                {
                    for (int i = 0; i < stamps.Length; i++)
                    {
                        AddNewExciseStamp(stamps[i]);
                    }
                }
            }
            else
            {
                // With no saved stamps, a position that needs them starts with one blank row to
                // scan into.
                if (IsNeedToScanExciseStamp)
                {
                    AddNewExcise();
                }
            }
        }

        public Operation Operation { get; }
        public Goods Unit => Operation.CurGood;
        public bool HasBarCode => !string.IsNullOrWhiteSpace(Unit.Barcode);

        /// <summary>
        /// Upper bound for return quantities. QuantityString and PlusQuantity compare against it,
        /// and QuantityString and MinusQuntity reset the quantity to it, so MinusQuntity requires
        /// it to be set.
        /// </summary>
        public System.Nullable<decimal> MaxQuantityValue
        {
            get;
            set;
        }

        public bool IsExistsEmptyExciseStampField
        {
            get
            {
                return ExciseStamps.Any(e => string.IsNullOrWhiteSpace(e.Stamp));
            }
        }
        public string QuantityMultiplyPrice
        {
            get
            {
                return DisplayQuantity + " X " + Operation.UnitPrice.UIStyleToD2();
            }
        }

        /// <summary>
        /// Fetched once from the receipt engine by the Operation's DocID. On failure the message is
        /// logged and null is returned, and the next read tries again because the field is still
        /// null.
        /// </summary>
        private Receipt Receipt
        {
            get
            {
                if (_receipt == null)
                {
                    try
                    {
                        IReceiptEngine receiptEngine = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IReceiptEngine>();
                        _receipt = receiptEngine.GetRecord(Operation.DocID);
                    }
                    catch (Exception ex)
                    {
                        Core.Utils.Logger.LogError(ex.Message);
                    }
                }
                return _receipt;
            }
        }

        public bool IsPartPayReceipt => Receipt?.IsPartPayReceipt ?? false;

        public bool BlockPriceField
        {
            get
            {
                return !HasDiscount;
            }
        }

        /// <summary>
        /// The getter inverts the stored value: true only when the stored flag is false and the
        /// goods need a stamp.
        /// </summary>
        public bool IsEmptyExciseStamp
        {
            get
            {
                return !isEmptyExciseStamp && IsNeedToScanExciseStamp;
            }
            set
            {
                SetField(ref isEmptyExciseStamp, value);
            }
        }

        /// <summary>
        /// Null and zero both count as no part-pay sum.
        /// </summary>
        public bool HasPartPaySum => (Operation.PartPaySum != null && Operation.PartPaySum != 0);
        public bool HasPartPayNmPrefixVisible => (HasPartPaySum && !string.IsNullOrEmpty(PartPayNamePrefix));

        /// <summary>
        /// Setting this also sets ShowEnteredPrice to the opposite, keeping the two exclusive
        /// unless ShowEnteredPrice is set on its own.
        /// </summary>
        public bool ShowInputPrice
        {
            get { return showInputPrice; }
            set
            {
                SetField(ref showInputPrice, value);
                ShowEnteredPrice = !value;
            }
        }

        public bool ShowEnteredPrice
        {
            get { return showEnterdePrice; }
            set
            {
                SetField(ref showEnterdePrice, value);
            }
        }
        public bool IsEditabled
        {
            get
            {
                return isEditable;
            }
            set
            {
                SetField(ref isEditable, value);
                OnPropertyChanged(nameof(ShowQuantityLabel));
            }
        }

        public ObservableCollection<ExciseStampViewModel> ExciseStamps
        {
            get { return exciseStamps; }
            set
            {
                SetField(ref exciseStamps, value);
            }
        }

        /// <summary>
        /// Visible only when the flag is set and the goods need stamps.
        /// </summary>
        public bool IsVisibleExciseStamps
        {
            get
            {
                return isVisibleExciseStamps && IsNeedToScanExciseStamp;
            }
            set { SetField(ref isVisibleExciseStamps, value); }
        }

        /// <summary>
        /// True when the goods have a classification code and an excise tax rate, and the code
        /// starts with one of four prefixes while matching none of four listed exact codes. The
        /// result is cached and never reset to false, so once true it stays true for this instance.
        /// </summary>
        public bool IsNeedToScanExciseStamp
        {
            get
            {
                if (Operation.CurGood.UKTZED?.Code != null && Operation.CurGood.Rates != null)
                {
                    if (Operation.CurGood.Rates.Any(r => r.TypeID == RateType.ExciseTax))
                    {
                        var uktzed = Operation.CurGood.UKTZED.Code;
                        if (uktzed.StartsWith("2207") || uktzed.StartsWith("2204") || uktzed.StartsWith("2205") || uktzed.StartsWith("2208"))
                        {
                            if (uktzed != "2207100010" && uktzed != "2207200010"
                               && uktzed != "2208909110" && uktzed != "2208909910")
                            {
                                isNeedToScanExciseStamp = true;
                            }
                        }
                    }
                }
                return isNeedToScanExciseStamp;
            }
        }

        public string DisplayQuantity
        {
            get
            {
                // Zero decimals prints the decimal as is, e.g. 2; otherwise the three-decimal UI
                // format is used.
                if (quantityNumberOfDecimals == 0)
                {
                    return QuantityToEnter.ToString();
                }
                return QuantityToEnter.UIStyleToD3();
            }
        }

        public int QuantityNumberOfDecimals
        {
            get { return quantityNumberOfDecimals; }
            set
            {
                SetField(ref quantityNumberOfDecimals, value);
            }
        }

        public string UKTZED => Unit.UKTZED?.Code;
        public string BarCode => Unit.Barcode;
        public bool HasUKTZED => Unit.UKTZEDID.HasValue;
        /// <summary>
        /// Visible only when stamps are needed, at least one row exists and some row reports its
        /// own add button as visible.
        /// </summary>
        public bool IsAddBtnVisible => (IsNeedToScanExciseStamp && ExciseStamps != null && ExciseStamps.Count > 0)
                                       ? ExciseStamps.Any(p => p.IsAddBtnVisible) : false;
        /// <summary>
        /// Editing is disabled once a discount exists or the receipt is a part-pay receipt.
        /// </summary>
        public bool IsDisabled => (HasDiscount || IsPartPayReceipt);
        public bool IsWithoutPrice => Unit.Status == WaitingForPriceStatus;
        public bool ShowUnitInfo => !IsWithoutPrice;
        /// <summary>
        /// For sum discounts it shows the percent that SetPercents derived into DiscountToEnter;
        /// for other types it shows the Operation's actual amount, or "-" when that is null.
        /// </summary>
        public string DisplayDiscount
        {
            get
            {
                if (Operation.ActualDiscountType == DiscountType.Sum)
                {
                    return DiscountToEnter.UIStyleToD2();
                }
                return Operation.ActualDiscountAmount?.UIStyleToD2() ?? "-";
            }
        }

        public string DisplayDiscountSum => Operation.DiscountSum == null ? "-" : Operation.DiscountSum.UIStyleToD2();

        public string DiscountSum => Operation.DiscountSum.UIStyleToD2();
        /// <summary>
        /// Turns a minus sign into a plus, so text such as "-5" becomes "+5".
        /// </summary>
        public string DiscountOrExtraChargeValue
        {
            get
            {
                return DiscountSum == null ? "" : DiscountSum.Replace("-", "+");
            }
        }

        /// <summary>
        /// A minus sign in the formatted discount selects the first label, otherwise the second.
        /// </summary>
        public string DiscountOrExtraChargeName
        {
            get
            {
                return DiscountSum.Contains("-") ? "Націнка" : "Знижка";
            }
        }

        public bool HasDiscount => Operation.DiscountSum != null;
        public bool HasExciseStamp => !string.IsNullOrWhiteSpace(ExciseStampStr);

        /// <summary>
        /// Returns null when there are no rows, an empty string when all rows are blank, and
        /// otherwise the trimmed non-blank stamps joined by commas; e.g. rows " A ", "" and "B"
        /// give "A,B". The res.Any() check on the built string adds a comma only after the first
        /// stamp.
        /// </summary>
        public string ExciseStampStr
        {
            get
            {
                string res = null;
                if (ExciseStamps != null && ExciseStamps.Any())
                {
                    res = string.Empty;
                    string stampValue = string.Empty;
                    var exciseStamps = ExciseStamps?.Where(x => !string.IsNullOrEmpty(x.Stamp?.Trim()));
                    foreach (var stamp in exciseStamps)
                    {
                        stampValue = stamp.Stamp?.Trim();
                        if (res.Any())
                        {
                            res += ",";
                        }
                        res += stampValue;
                    }
                }
                return res;
            }
        }
        /// <summary>
        /// Puts each stamp on its own line after a leading newline, so "A,B" becomes "\nA\nB"; null
        /// when no stamp is filled.
        /// </summary>
        public string ExciseStamp
        {
            get
            {
                string res = null;
                if (HasExciseStamp)
                {
                    res = "\n" + this.ExciseStampStr?.Replace(",", "\n");
                }
                return res;
            }
        }

        /// <summary>
        /// A missing direction counts as positive.
        /// </summary>
        public bool Positive => Operation.PwnDir ?? true;
        /// <summary>
        /// Only a real change has effects: listeners get the vendor code, and editability follows
        /// the new value, except that activating on a part-pay receipt keeps the position
        /// read-only.
        /// </summary>
        public bool IsActiveReturnPosition
        {
            get { return isActiveReturnPosition; }
            set
            {
                if (SetField(ref isActiveReturnPosition, value))
                {
                    this.OnPositionPropertyChanged?.Invoke(this.VendorCode);
                    if (value && this.Receipt.IsPartPayReceipt)
                    {
                        this.IsEditabled = false;
                    }
                    else
                    {
                        this.IsEditabled = value;
                    }
                }
            }
        }

        /// <summary>
        /// The first VAT rate's letter, or empty when the goods have none.
        /// </summary>
        public string VATLetter
        {
            get
            {
                string res = string.Empty;
                foreach (var item in Unit.Rates)
                {
                    if (item.TypeID == RateType.VAT)
                    {
                        res = item.Letter;
                        break;
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// The first excise rate's letter, or empty when the goods have none.
        /// </summary>
        public string ExciseLetter
        {
            get
            {
                string res = string.Empty;
                foreach (var item in Unit.Rates)
                {
                    if (item.TypeID == RateType.ExciseTax)
                    {
                        res = item.Letter;
                        break;
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Letters are ordered by rate type, then letter, and duplicates are dropped after
        /// ordering; e.g. two rates of the lower type with letters B and A plus one of the higher
        /// type with B give "AB".
        /// </summary>
        public string RateLetters
        {
            get
            {
                string res = string.Empty;
                Unit.Rates.OrderBy(r => r.TypeID).ThenBy(r => r.Letter).Select(r => r.Letter).Distinct().ToList().ForEach(rl =>
                 {
                     res += rl;
                 });
                return res;
            }
        }

        /// <summary>
        /// Appends the letters after a space only when there are any.
        /// </summary>
        public string SumWithRate
        {
            get
            {
                var letters = RateLetters;
                return string.IsNullOrEmpty(letters) ? Sum : Sum + " " + letters;
            }
        }

        public string DisplayNominalPrice
        {
            get
            {
                return NominalPriceToEnter.UIStyleToD2();
            }
        }

        /// <summary>
        /// Reads UnitPrice.Value, so a price must be set. Setting a different value stores it,
        /// refreshes the formatted price and recalculates the sum; an equal value does nothing.
        /// </summary>
        public decimal NominalPriceToEnter
        {
            get
            {
                return (Operation.UnitPrice.Value);
            }
            set
            {
                if (Operation.UnitPrice != value)
                {
                    Operation.UnitPrice = value;
                    OnPropertyChanged(nameof(DisplayNominalPrice));
                    Operation.RecalcSum();
                }
            }
        }

        public string VendorCode => Unit.VendorCode;
        public string Name => Unit.Name;
        public string UnitName => Unit.UnitInfo?.Name;
        public string UnitCode => Unit.UnitInfo?.ShortName;
        public string Sum => Operation.Sum.UIStyleToD2();
        public string SumWithDiscount => Operation.SumWithDiscount.UIStyleToD2();
        /// <summary>
        /// Label for the two part-payment types and null for any other, which hides the prefix
        /// through HasPartPayNmPrefixVisible.
        /// </summary>
        public string PartPayNamePrefix
        {
            get
            {
                switch (Receipt.PartPayType)
                {
                    case PartPaymentType.PartPayPrepayment:
                        return "Аванс";
                    case PartPaymentType.PartPayPartial:
                        return "Часткова сплата";
                    default:
                        return null;
                }
            }
        }
        public string QuantityString
        {
            get
            {
                return DisplayQuantity;
            }
            // Text that is not a decimal is ignored. For return positions with a limit, zero or
            // less deactivates the return and restores the maximum; above the limit, the entry is
            // dropped and a change notification makes the view reread the current quantity. With
            // limit 3, "5" leaves the quantity unchanged and "0" resets it to 3.
            set
            {
                if (decimal.TryParse(value, out decimal qnt))
                {
                    if (this.IsReturnPosition)
                    {
                        if (MaxQuantityValue != null)
                        {
                            if (qnt <= 0)
                            {
                                IsActiveReturnPosition = false;
                                QuantityToEnter = this.MaxQuantityValue.Value;
                                return;
                            }
                            else if (qnt > MaxQuantityValue)
                            {
                                OnPropertyChanged(nameof(QuantityString));
                                return;
                            }
                        }
                    }
                    QuantityToEnter = qnt;
                }
            }
        }
        public decimal QuantityToEnter
        {
            get
            {
                return Operation.Quantity.Value;
            }
            set
            {
                // Only a real change stores the value, notifies the views and recalculates.
                if (Operation.Quantity != value)
                {
                    Operation.Quantity = value;
                    OnPropertyChanged(nameof(DisplayQuantity));
                    OnPropertyChanged(nameof(this.QuantityString));
                    // Warns without blocking when the discount exceeds the signed raw price; the
                    // most popular and return positions skip this.
                    if (!this.IsTheMostPopularPosition && !this.IsReturnPosition
                        && Operation.RawPriceWithDirection < Operation.DiscountSum)
                    {
                        LANLARELMessageBox.Show("Знижка не повинна перевищувати суму товара");
                    }
                    // Return positions recalculate against the start quantity and discount: back
                    // at the start quantity, true is passed both as the active flag and as the
                    // last argument; otherwise the current active state and false are passed.
                    if (this.IsReturnPosition)
                    {
                        if (Operation.Quantity == startQuantity)
                        {
                            Operation.RecalcSum(true, startQuantity, startDiscount, true);
                        }
                        else
                        {
                            Operation.RecalcSum(this.IsActiveReturnPosition, startQuantity, startDiscount, false);
                        }
                    }
                    else
                    {
                        Operation.RecalcSum();
                    }

                    // Only an active return position tells listeners its quantity changed.
                    if (this.IsReturnPosition && this.IsActiveReturnPosition)
                    {
                        this.OnPositionPropertyChanged?.Invoke(this.VendorCode);
                    }
                }
            }
        }
        public string Comment
        {
            get
            {
                return Operation.Comment;
            }
            set
            {
                // Every comment change notifies listeners with the vendor code, not only for
                // return positions.
                Operation.Comment = value;
                this.OnPositionPropertyChanged?.Invoke(this.VendorCode);
            }
        }
        public string PactNumber
        {
            get
            {
                return Operation.PayerPactNum;
            }
            set
            {
                Operation.PayerPactNum = value;
            }
        }
        public bool HasPact => !string.IsNullOrEmpty(Operation.PayerPactNum);
        public decimal DiscountToEnter
        {
            get { return discountToEnter; }
            // Percent entry: zero clears any discount, any other value sets a manual percent
            // discount, then the sum is recalculated. HasDiscount and BlockPriceField are raised
            // even when the value is unchanged.
            set
            {
                if (discountToEnter != value)
                {
                    discountToEnter = value;
                    if (value == 0)
                    {
                        Operation.ResetDiscount();
                    }
                    else
                    {
                        Operation.SetDiscount(DiscountType.Percent, DiscountSource.Manual, value);
                    }
                    OnPropertyChanged(nameof(DiscountToEnter));
                    Operation.RecalcSum();
                }
                OnPropertyChanged(nameof(HasDiscount));
                OnPropertyChanged(nameof(BlockPriceField));
            }
        }

        public decimal DiscountSumToEnter
        {
            get
            {
                // Reads 0 when the Operation has no discount.
                return Operation.DiscountSum ?? 0;
            }
            // Sum entry: zero clears the discount and any other value sets a manual sum discount,
            // followed by a recalculation; HasDiscount is raised on every set.
            set
            {
                if (Operation.DiscountSum != value)
                {
                    if (value == 0)
                    {
                        Operation.ResetDiscount();
                    }
                    else
                    {
                        Operation.SetDiscount(DiscountType.Sum, DiscountSource.Manual, value);
                    }
                    OnPropertyChanged(nameof(DiscountSumToEnter));
                    Operation.RecalcSum();
                }
                OnPropertyChanged(nameof(HasDiscount));
            }
        }

        /// <summary>
        /// Decrements while the result stays above zero, going through the QuantityToEnter setter.
        /// At 1 or less it deactivates the return and resets to MaxQuantityValue, so with a maximum
        /// of 4, quantity 1 becomes 4.
        /// </summary>
        private void MinusQuntity()
        {
            if (QuantityToEnter - 1 > 0)
            {
                QuantityToEnter--;
            }
            else
            {
                IsActiveReturnPosition = false;
                QuantityToEnter = this.MaxQuantityValue.Value;
            }
        }

        /// <summary>
        /// A null MaxQuantityValue makes the lifted comparison false, so the quantity cannot grow;
        /// with a maximum of 3, quantity 2 becomes 3 but 3 stays 3.
        /// </summary>
        private void PlusQuantity()
        {
            if (QuantityToEnter + 1 <= MaxQuantityValue)
            {
                QuantityToEnter++;
            }
        }

        /// <summary>
        /// Opens a modal dialog seeded with the current sum and discount sum. Only an affirmative
        /// result applies the edited discount sum and switches the view to the entered-price
        /// display.
        /// </summary>
        private void SetDiscount(object param)
        {
            DecimalViewModel дecimal = new DecimalViewModel();
            дecimal.Sum = Operation.Sum;
            дecimal.DiscountSum = DiscountSumToEnter;
            var dialog = ServiceLocator.Get<IWindowDialogService>().ShowDialog("", new SetDiscountViewModel(дecimal));
            if (dialog.Value)
            {
                DiscountSumToEnter = дecimal.DiscountSum;
                ShowEnteredPrice = true;
                ShowInputPrice = false;
            }
        }

        /// <summary>
        /// Writes the scanned value into the first blank row that is not read-only; when there is
        /// none, it adds a blank row and calls itself again.
        /// </summary>
        public void FillAnyEmtyField(string stampValue)
        {
            var entity = this.ExciseStamps.Where(p => string.IsNullOrEmpty(p.Stamp) && !p.IsReadonly).FirstOrDefault();
            if (entity != null)
            {
                entity.Stamp = stampValue;
            }
            else
            {
                AddNewExciseStamp(null);
                FillAnyEmtyField(stampValue);
            }
        }

        /// <summary>
        /// Each row gets the shared collection and this view model's add and remove commands; a
        /// null or empty value leaves Stamp unset. Afterwards delete buttons are shown only when
        /// more than one row exists.
        /// </summary>
        public void AddNewExciseStamp(string val = null)
        {
            ExciseStampViewModel exciseStampViewModel;
            if (!string.IsNullOrEmpty(val))
            {
                exciseStampViewModel = new ExciseStampViewModel(ExciseStamps)
                {
                    Stamp = val,
                    RemoveExciseCommand = RemoveExciseCommand,
                    AddNewExciseCommand = AddNewExciseCommand
                };
            }
            else
            {
                exciseStampViewModel = new ExciseStampViewModel(ExciseStamps)
                {
                    RemoveExciseCommand = RemoveExciseCommand,
                    AddNewExciseCommand = AddNewExciseCommand
                };
            }
            ExciseStamps.Add(exciseStampViewModel);
            HideDeleteExciseStampBtn();
        }

        /// <summary>
        /// Removes the first blank row, if any, and updates the delete buttons.
        /// </summary>
        private void RemoveAnyEmptyExciseStamp()
        {
            var res = this.ExciseStamps.Where(p => string.IsNullOrEmpty(p.Stamp)).FirstOrDefault();
            ExciseStamps.Remove(res);
            HideDeleteExciseStampBtn();
        }

        private void AddNewExcise()
        {
            AddNewExciseStamp();
        }

        /// <summary>
        /// Removes the first row whose stamp equals the given value; a return position then
        /// notifies listeners even when nothing matched.
        /// </summary>
        private void RemoveExciseStampByValue(object exciseStampValue)
        {
            var entity = ExciseStamps.Where(p => p.Stamp == (string)exciseStampValue).FirstOrDefault();
            if (entity != null)
            {
                ExciseStamps.Remove(entity);
            }
            HideDeleteExciseStampBtn();
            if (this.IsReturnPosition)
            {
                this.OnPositionPropertyChanged?.Invoke(this.VendorCode);
            }
        }

        /// <summary>
        /// With a single row its delete button is hidden, so the view cannot remove the last row.
        /// </summary>
        private void HideDeleteExciseStampBtn()
        {
            ExciseStamps.ToList().ForEach(exciseStamp =>
            {
                exciseStamp.IsDeleteBtnVisible = ExciseStamps.Count > 1;
            });
        }

        /// <summary>
        /// Derives the percent held in DiscountToEnter from the Operation's custom discount. A
        /// percent type copies the actual amount; a sum type converts the discount sum to a percent
        /// of the sum, and a zero sum gives 0 without calling the helper. It writes the field
        /// directly, so no discount is applied again.
        /// </summary>
        private void SetPercents()
        {
            if (!Operation.CustomDiscountType.HasValue)
            {
                return;
            }
            if (Operation.CustomDiscountType == DiscountType.Percent)
            {
                discountToEnter = Operation.ActualDiscountAmount.Value;
            }
            else if (Operation.CustomDiscountType == DiscountType.Sum)
            {
                if (Operation.Sum == 0)
                {
                    discountToEnter = 0;
                }
                else
                {
                    discountToEnter = CalcHelper.CalcPercentsFromSum(Operation.Sum, Operation.DiscountSum.Value);
                }
            }
        }

        /// <summary>
        /// Called after each recalculation of the Operation; the percent is refreshed before the
        /// change events so DisplayDiscount reads the new value.
        /// </summary>
        private void OnPositionRecalced()
        {
            SetPercents();
            OnPropertyChanged(nameof(DisplayDiscount));
            OnPropertyChanged(nameof(DisplayDiscountSum));
            OnPropertyChanged(nameof(SumWithDiscount));
            OnPropertyChanged(nameof(Sum));
            OnPropertyChanged(nameof(BlockPriceField));
        }

        /// <summary>
        /// Raised with the vendor code when the return state, the quantity of an active return, the
        /// comment or a return position's stamps change.
        /// </summary>
        public event System.Action<string> OnPositionPropertyChanged;

        /// <summary>
        /// Re-raises the main bindings for callers that changed the Operation; a position without a
        /// price that now has a discount switches to the entered-price display.
        /// </summary>
        public void UpdateView()
		{
			OnPropertyChanged(nameof(QuantityToEnter));
			OnPropertyChanged(nameof(HasDiscount));
			OnPropertyChanged(nameof(Sum));
			OnPropertyChanged(nameof(SumWithDiscount));
            OnPropertyChanged(nameof(QuantityString));
            if (HasDiscount && Unit.Status == WaitingForPriceStatus)
            {
				ShowEnteredPrice = true;
				ShowInputPrice = false;
			}
		}
	}
}
