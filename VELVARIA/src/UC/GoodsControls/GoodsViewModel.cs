/*
 * Pairs a Goods record with a selection flag and passes each reported selection change, with its
 * new value, to IsSelectedChanged subscribers.
 */
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;

namespace VELVARIA.UC.GoodsControls
{
    public class GoodsViewModel : ViewModelBase
    {
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // IsSelectedChanged fires only when SetField returns true; the null-conditional
                // call skips it when nobody subscribes.
                if (SetField(ref isSelected, value, "IsSelected"))
                {
                    IsSelectedChanged?.Invoke(value);
                }
            }
        }

        public Goods GoodsInfo
        {
            get;
            set;
        }

        public event System.Action<bool> IsSelectedChanged;
    }
}
