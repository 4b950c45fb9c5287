using Newtonsoft.Json;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Скидка из прайса на товар
    /// </summary>
    public class Discount : ModelWithGUID
    {
        [JsonProperty("applicationtype")]
        public DiscountApplication ApplicationType { get; set; }

        [JsonProperty("type")]
        public DiscountType Type { get; set; }

        /// <summary>
        /// Percent for DiscountType.Percent, money for DiscountType.Sum.
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
