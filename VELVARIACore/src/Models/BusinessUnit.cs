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

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("typeid")]
        public long TypeID { get; set; }

        [JsonProperty("phonenumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Text a screen shows for the unit in a list (name and address); not stored.
        /// </summary>
        [SQLite.Ignore, JsonIgnore]
        public string HelpField { get; set; }
    }
}
