/*
 * Grid view model for the sales receipt's goods, using a Goods grid controller kept in the given
 * storage under GridID.SalesReceipt. Refresh also raises a change notice for BtnEditGoodsEnabled.
 */
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.UtilityViewModels;

namespace VELVARIA.ViewModels {
    public class ReceiptGridViewModel : CashRegisterGridBaseViewModel
    {
        public ReceiptGridViewModel(LocalStorage storage, ICashRegisterNavigator navigator) : base(storage, navigator) {
            GridController = new GridController<Goods>(GridID.SalesReceipt, storage);
        }

        public bool PriceReadonly => !cashRegister.CanEditPrice;

        public override void Refresh() {
            base.Refresh();
            OnPropertyChanged("BtnEditGoodsEnabled");
        }
    }
}
