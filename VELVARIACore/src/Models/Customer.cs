using Newtonsoft.Json;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Покупатель, которому отправляют чеки по e-mail
    /// </summary>
    public class Customer : ModelWithGUID
    {
        [JsonProperty("firmid")]
        public long FirmID { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Телефон; хранится без ведущего "+"
        /// </summary>
        [JsonProperty("countrycode")]
        public string CountryCode { get; set; }
    }
}
