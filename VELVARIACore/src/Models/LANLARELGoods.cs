/*
 * A goods record received for a firm; PrepareDataFrom1CApi normalises its fields in place and
 * derives a VendorCode when none is given.
 */
using System.Collections.Generic;
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.Models
{
    public class LANLARELGoods
    {
        public long FirmID { get; set; }

        public string VendorCode { get; set; }

        public string Name { get; set; }

        public string Barcode { get; set; }

        public string UKTZED { get; set; }

        public string DKPP { get; set; }

        public string UnitName { get; set; }

        public string UnitCode { get; set; }

        public string ExciseLetter { get; set; }

        public string TaxLetter { get; set; }

        public decimal? ExciseVal { get; set; }

        public decimal? TaxVal { get; set; }

        public int? GoodsType { get; set; }

        public string ExciseStamp { get; set; }

        public bool? IsExcise { get; set; }

        public IEnumerable<Rate> Rates { get; set; }

        public void PrepareDataFrom1CApi()
        {
            this.Name = this.Name?.Trim();
            // Spaces are stripped from the codes; an empty barcode becomes null, while empty
            // UKTZED and DKPP become empty strings, and either way they add nothing to the
            // vendor-code string below.
            this.Barcode = string.IsNullOrEmpty(this.Barcode) ? null : this.Barcode.Replace(" ", "");
            this.UKTZED = string.IsNullOrEmpty(this.UKTZED) ? string.Empty : this.UKTZED.Replace(" ", "");
            this.DKPP = string.IsNullOrEmpty(this.DKPP) ? string.Empty : this.DKPP.Replace(" ", "");
            // A missing unit code defaults to the literal шт; otherwise one trailing dot is
            // dropped, so "кг." becomes "кг" but "кг.." keeps one dot.
            this.UnitCode = string.IsNullOrEmpty(this.UnitCode) ? "шт" : this.UnitCode.Trim();

            if (this.UnitCode.EndsWith("."))
            {
                this.UnitCode = this.UnitCode.Substring(0, this.UnitCode.Length - 1);
            }

            // A blank code is replaced by the result of DataHelper.GetCrc32IDFromString over the
            // normalised firm, name, barcode, codes, unit, goods type and tax value, so the same
            // inputs give the same code.
            if (string.IsNullOrWhiteSpace(this.VendorCode))
            {
                this.VendorCode = DataHelper.GetCrc32IDFromString($"{this.FirmID}{this.Name}{this.Barcode}{this.UKTZED}{this.DKPP}{this.UnitCode}{this.GoodsType}{this.TaxVal}").ToString();
            }
            
            this.VendorCode = this.VendorCode?.Trim();
        }
    }
}
