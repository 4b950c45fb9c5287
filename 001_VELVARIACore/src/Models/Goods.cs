using System;
using System.Collections.Generic;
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

        public void AddRate(Rate rate)
        {
            if (Rates == null)
                Rates = new List<Rate>();
            Rates.Add(rate);
        }

        public void MakeSearchable()
        {
            NameToSearch = Name?.ToLower();
            VendorCodeToSearch = VendorCode?.ToLower();
        }
    }
}
