/*
 * Wraps a Rate for selection in a list, raising IsSelectedChanged with the new value and
 * formatting the rate's amount text and letter for display.
 */
using System;
using VELVARIA.Core.Models;

namespace VELVARIA.UC.GoodsControls
{
    public class RatesViewModel: ViewModels.ViewModelBase
    {
        public event Action<bool> IsSelectedChanged;

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // The event fires only when SetField returns true.
                if (SetField(ref isSelected, value))
                {
                    IsSelectedChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// True when no rate is set or its FirmID is nonzero, so FirmID 0 gives false.
        /// </summary>
        public bool IsNotSystemRate => RateObj == null || RateObj.FirmID != 0;

        public VELVARIA.Core.Models.Rate RateObj { get; set; }

        public override string ToString()
        {
            // With no rate attached, display falls back to the default ToString.
            if (RateObj == null)
                return base.ToString();
            else
            {
                return $"{RateObj.AmountText} (літера {RateObj.Letter})";
            }
        }
    }
}
