using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Товар (или услуга) из справочника товаров фирмы
    /// </summary>
    public class Goods : ModelWithGUID, ISyncModel
    {
        /// <summary>
        /// ID of the first version of the goods; archived copies keep pointing at it.
        /// </summary>
        [JsonProperty("mainid")]
        public Guid? MainID { get; set; }

        [JsonProperty("firmid")]
        public long FirmID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vendorcode")]
        public string VendorCode { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        /// <summary>
        /// Тип товара: 1 - товар, 2 - услуга
        /// </summary>
        [JsonProperty("typeid")]
        public long TypeID { get; set; }

        [JsonProperty("goodsgroupid")]
        public Guid GoodsGroupID { get; set; }

        [JsonProperty("unittypeid")]
        public long UnitTypeID { get; set; }

        [JsonProperty("uktzedid")]
        public long? UKTZEDID { get; set; }

        [JsonProperty("dkpptypeid")]
        public long? DKPPTypeID { get; set; }

        /// <summary>
        /// 1 marks archived goods, 3 goods added from a search without a price.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }

        /// <summary>
        /// Lower-case copies of Name and VendorCode that the search query matches on; filled by
        /// MakeSearchable.
        /// </summary>
        [JsonIgnore]
        public string NameToSearch { get; set; }

        [JsonIgnore]
        public string VendorCodeToSearch { get; set; }

        /// <summary>
        /// The goods' picture as a base64 string; kept locally, not sent to the server.
        /// </summary>
        [JsonIgnore]
        public string ImgBlob { get; set; }

        [Ignore, JsonIgnore]
        public string ExciseStamp { get; set; }

        /// <summary>
        /// Set by the goods import for items it added (IsImp) or changed (IsMod).
        /// </summary>
        [Ignore, JsonIgnore]
        public bool IsImp { get; set; }

        [Ignore, JsonIgnore]
        public bool IsMod { get; set; }

        [Ignore, JsonIgnore]
        public List<Rate> Rates { get; set; }

        [Ignore, JsonIgnore]
        public List<GoodsRate> GoodsRates { get; set; }

        [Ignore, JsonIgnore]
        public Rate RateVAT { get; set; }

        [Ignore, JsonIgnore]
        public Rate RateExcise { get; set; }

        [Ignore, JsonIgnore]
        public Price Price { get; set; }

        [Ignore, JsonIgnore]
        public Price[] GoodsPrices { get; set; }

        [Ignore, JsonIgnore]
        public Discount Discount { get; set; }

        [Ignore, JsonIgnore]
        public GoodsGroup Group { get; set; }

        [Ignore, JsonIgnore]
        public UnitType UnitInfo { get; set; }

        [Ignore, JsonIgnore]
        public UKTZED UKTZED { get; set; }

        [Ignore, JsonIgnore]
        public DKPPType DKPPInfo { get; set; }

        [Ignore, JsonIgnore]
        public bool IsSystem => FirmID == 0;

        [Ignore, JsonIgnore]
        public bool IsArchived => ArchiveDate != null;

        [Ignore, JsonIgnore]
        public bool HasWeight => UnitInfo?.HasWeight ?? false;

        [Ignore, JsonIgnore]
        public string GroupName => Group?.Name;

        /// <summary>
        /// 1 - товар, 2 - послуга
        /// </summary>
        [Ignore, JsonIgnore]
        public string DisplayType => TypeID == 2 ? "Послуга" : "Товар";

        /// <summary>
        /// The price shown in the catalogue: Price when set, else a business unit's own price
        /// over the shared one (unit 0), the latest first.
        /// </summary>
        [Ignore, JsonIgnore]
        public Price DisplayPrice => Price ?? GoodsPrices?.OrderByDescending(p => p.BusinessUnitID != 0).ThenByDescending(p => p.BegDate).FirstOrDefault();

        [Ignore, JsonIgnore]
        public decimal? RateVATAmount => RateVAT?.Amount;

        [Ignore, JsonIgnore]
        public decimal? RateExciseAmount => RateExcise?.Amount;

        [Ignore, JsonIgnore]
        public string RateVATAmountText => RateVAT?.AmountText ?? string.Empty;

        [Ignore, JsonIgnore]
        public string RateExciseAmountText => RateExcise?.AmountText ?? string.Empty;

        /// <summary>
        /// The UKTZED code, or the DKPP number for goods without one.
        /// </summary>
        [Ignore, JsonIgnore]
        public string UKTZED_DKPPCode => UKTZED?.Code ?? DKPPInfo?.Num;

        public void AddRate(Rate rate)
        {
            if (Rates == null)
                Rates = new List<Rate>();
            Rates.Add(rate);
        }

        /// <summary>
        /// Drops the goods' rates of the given type.
        /// </summary>
        public void RemoveRate(RateType type)
        {
            Rates?.RemoveAll(r => r.TypeID == type);
            if (type == RateType.VAT)
                RateVAT = null;
            else if (type == RateType.ExciseTax)
                RateExcise = null;
        }

        public void MakeSearchable()
        {
            NameToSearch = Name?.ToLower();
            VendorCodeToSearch = VendorCode?.ToLower();
        }
    }
}
