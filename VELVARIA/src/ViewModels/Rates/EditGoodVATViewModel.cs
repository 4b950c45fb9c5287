/*
 * VAT variant of the rate selector. A new VAT rate is checked against the connected good's UKTZED
 * code before it is accepted. Once it is accepted, each tax editor of another type in
 * goodsViewModel.Taxes has its parent-rate choice enabled.
 */
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.Common;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.ViewModels.Rates
{
    public class EditGoodVATViewModel : EditGoodRatesViewModel
    {
        public EditGoodVATViewModel(List<Rate> ratesRange, IEnumerable<Rate> goodsRate, EditGoodsViewModel goodsViewModel) : base(RateType.VAT, ratesRange, goodsRate, goodsViewModel)
        {
        }

        private Goods ConnectedGood => goodsViewModel.Good;

        public bool Is14Tax => SelectedParentTax.AmountNum == 14M;

        protected override bool ValidateParentTax(RateViewModel tax)
        {
            // Without a connected good there is no code to check, so any rate is accepted.
            if (ConnectedGood == null)
            {
                return true;
            }

            if (!CheckUktzed(tax))
            {
                return false;
            }
            return true;
        }

        protected override void AfterSetParentTax()
        {
            foreach (var tax in goodsViewModel.Taxes.Where(t => t.Type != Type))
            {
                tax.IsParentTaxEnabled = true;
            }
        }

        private bool CheckUktzed(RateViewModel tax)
        {
            // On failure the message from IsValid is shown and the selection is rejected, leaving
            // the previous rate in place.
            if (!tax.IsValid(ConnectedGood.UKTZED, out var msg))
            {
                LANLARELMessageBox.ShowOK(msg, System.Windows.MessageBoxImage.Hand);
                return false;
            }

            return true;
        }
    }
}
