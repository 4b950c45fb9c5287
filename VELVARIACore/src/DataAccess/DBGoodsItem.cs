/*
 * Describes one goods catalogue entry as plain settable properties, with nullable decimals so that
 * price, tax rate and excise rate can stay unset apart from the string codes they go with.
 */
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.DataAccess
{
    /// <summary>
    /// Goods catalogue item; each LANLARELMaxLength gives the most characters a field may carry in
    /// fiscal documents.
    /// </summary>
    public class DBGoodsItem
    {
        public int DBId { get; set; }
        [LANLARELMaxLength(64)]
        public string Code { get; set; }
        [LANLARELMaxLength(15)]
        public string Uktzed { get; set; }
        [LANLARELMaxLength(15)]
        public string Dkpp { get; set; }
        [LANLARELMaxLength(128)]
        public string Name { get; set; }
        [LANLARELMaxLength(5)]
        public string UnitCode { get; set; }
        [LANLARELMaxLength(64)]
        public string UnitName { get; set; }
        /// <summary>
        /// Null means no price is stored, which is different from a stored zero.
        /// </summary>
        public decimal? Price { get; set; }
        [LANLARELMaxLength(1)]
        public string TaxCode { get; set; }
        /// <summary>
        /// TaxPrc and ExcisePrc hold the rates that go with the one-character TaxCode and
        /// ExciseCode.
        /// </summary>
        public decimal? TaxPrc { get; set; }
        [LANLARELMaxLength(1)]
        public string ExciseCode { get; set; }
        public decimal? ExcisePrc { get; set; }
        [LANLARELMaxLength(64)]
        public string BarCode { get; set; }
    }
}
