using System;
using Newtonsoft.Json;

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
    }
}
