/*
 * Wraps a goods item for search lists, exposing its name, codes and a price-per-unit label, and
 * formats it as one line of text.
 */
using VELVARIA.Core.Models;
using System.Linq;
using System.Text;

namespace VELVARIA.ViewModels
{
    public class SearchableGoodsViewModel : ViewModelBase
    {
        public SearchableGoodsViewModel(Goods unit)
        {
            Unit = unit;
        }

        public Goods Unit { get; set; }

        public string Name => Unit.Name;

        public string VendorCode => Unit.VendorCode;

        public string Barcode => Unit.Barcode;

        /// <summary>
        /// A null UnitInfo leaves the unit part empty after the slash.
        /// </summary>
        public string UnitInfo => $"{ Unit.Price.Sum } грн/{ Unit.UnitInfo?.ShortName }";

        /// <summary>
        /// Builds fixed-width columns and skips null parts: the barcode is padded to 13 and the
        /// vendor code to 10, each followed by three spaces, then the name. A barcode "123" takes
        /// 16 characters; longer values are not truncated.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (Barcode != null)
            {
                sb.Append(Barcode.PadRight(13) + "   ");
            }

            if (VendorCode != null)
            {
                sb.Append(VendorCode.PadRight(10) + "   ");
            }


            if (Name != null)
            {

                sb.Append(Name);
            }
            return sb.ToString();
        }
    }
}
