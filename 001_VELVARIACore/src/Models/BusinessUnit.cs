using Newtonsoft.Json;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Господарська одиниця (торговая точка) фирмы; ID приходит с фискального сервера
    /// </summary>
    public class BusinessUnit : ModelWithLong
    {
        [JsonProperty("firmid")]
        public long FirmID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("fullname")]
        public string FullName { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }
}
