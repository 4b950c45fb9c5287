/*
 * Excise-tax variant of the rate selector, using the shared rate logic with RateType.ExciseTax and
 * starting with parent-rate selection enabled.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.ViewModels.Rates
{
    public class EditGoodExciseViewModel : EditGoodRatesViewModel
    {
        public EditGoodExciseViewModel(List<Rate> ratesRange, IEnumerable<Rate> goodsRate, EditGoodsViewModel goodsViewModel) : base(RateType.ExciseTax, ratesRange, goodsRate, goodsViewModel)
        {
            isParentTaxEnabled = true;
        }

        public override bool IsParentTaxEnabled { 
            get { return base.IsParentTaxEnabled; }
            set { SetField(ref isParentTaxEnabled, value); } 
        }
    }
}
