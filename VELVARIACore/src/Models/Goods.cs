using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Товар (или услуга) из справочника товаров фирмы
    /// </summary>
    public class Goods : ModelWithGUID, ISyncModel
    {
        private List<Rate> rates;
        private Price price;
        private UnitType unitInfo;
        private UKTZED uktzed;
        private DKPPType dkppInfo;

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
        public long? UnitTypeID { get; set; }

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

        /// <summary>
        /// Rates, price, unit, UKTZED and DKPP: a set value wins; when none is set, the goods'
        /// own record is looked up through the service locator and kept. A unit, UKTZED or DKPP
        /// is kept while its ID is the goods' UnitTypeID, UKTZEDID or DKPPTypeID, and looked up
        /// again when that ID changes.
        /// </summary>
        [Ignore, JsonIgnore]
        public List<Rate> Rates
        {
            get => rates ?? (rates = ServiceLocator.Get<IGoodsEngine>().GetRatesByGoodsID(ID));
            set => rates = value;
        }

        [Ignore, JsonIgnore]
        public List<GoodsRate> GoodsRates { get; set; }

        [Ignore, JsonIgnore]
        public Rate RateVAT { get; set; }

        [Ignore, JsonIgnore]
        public Rate RateExcise { get; set; }

        /// <summary>
        /// The actual price for the current register's business unit, or the shared one.
        /// </summary>
        [Ignore, JsonIgnore]
        public Price Price
        {
            get
            {
                if (price == null)
                {
                    var rro = ServiceLocator.Get<IRroEngine>().GetRecord(LANLARELApi.CurrentRegister?.RRO?.NumFiscal ?? 0);
                    price = ServiceLocator.Get<IGoodsEngine>().GetActualPriceByGoodsID(ID, rro?.BusinessUnitID ?? 0);
                }
                return price;
            }
            set => price = value;
        }

        [Ignore, JsonIgnore]
        public Price[] GoodsPrices { get; set; }

        [Ignore, JsonIgnore]
        public Discount Discount { get; set; }

        [Ignore, JsonIgnore]
        public GoodsGroup Group { get; set; }

        [Ignore, JsonIgnore]
        public UnitType UnitInfo
        {
            get
            {
                if (unitInfo?.ID != UnitTypeID)
                    unitInfo = ServiceLocator.Get<IGoodsEngine>().GetUnitType(UnitTypeID);
                return unitInfo;
            }
            set => unitInfo = value;
        }

        [Ignore, JsonIgnore]
        public UKTZED UKTZED
        {
            get
            {
                if (uktzed?.ID != UKTZEDID)
                    uktzed = UKTZEDID.HasValue ? ServiceLocator.Get<IGoodsEngine>().GetUKTZEDByID(UKTZEDID.Value) : null;
                return uktzed;
            }
            set => uktzed = value;
        }

        [Ignore, JsonIgnore]
        public DKPPType DKPPInfo
        {
            get
            {
                if (dkppInfo?.ID != DKPPTypeID)
                    dkppInfo = ServiceLocator.Get<IDKPPTypeEngine>().GetDKPPType(DKPPTypeID);
                return dkppInfo;
            }
            set => dkppInfo = value;
        }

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
        public Price DisplayPrice => price ?? GoodsPrices?.OrderByDescending(p => p.BusinessUnitID != 0).ThenByDescending(p => p.BegDate).FirstOrDefault();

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

        /// <summary>
        /// The added rate takes the place of the goods' rate of its type.
        /// </summary>
        public void AddRate(Rate rate)
        {
            if (Rates == null)
                Rates = new List<Rate>();
            Rates.RemoveAll(r => r.TypeID == rate.TypeID);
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
