using System;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Группа товаров; группы с FirmID 0 общие для всех фирм
    /// </summary>
    public class GoodsGroup : ModelWithGUID, ISyncModel
    {
        [JsonProperty("firmid")]
        public long FirmID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Unit and default rates given to goods put into the group; null IDs mean none.
        /// </summary>
        [JsonProperty("unittypeid")]
        public long? UnitTypeID { get; set; }

        [JsonProperty("ratevatid")]
        public long? RateVATID { get; set; }

        [JsonProperty("rateexciseid")]
        public long? RateExciseID { get; set; }

        [Ignore, JsonIgnore]
        public bool IsSystemGroup => FirmID == 0;

        /// <summary>
        /// Filled by GoodsGroupEngine.GetRecords.
        /// </summary>
        [Ignore, JsonIgnore]
        public UnitType UnitInfo { get; set; }

        [Ignore, JsonIgnore]
        public string RateVATDisplayName { get; set; } = string.Empty;

        [Ignore, JsonIgnore]
        public string RateExciseDisplayName { get; set; } = string.Empty;
    }
}
