using Newtonsoft.Json;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Фирма (плательщик налогов); ID выводится из кода ЕДРПОУ/ДРФО
    /// </summary>
    public class Firm : ModelWithLong
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("nameshort")]
        public string NameShort { get; set; }

        /// <summary>
        /// Код ЕДРПОУ (8 цифр) или ДРФО
        /// </summary>
        [JsonProperty("edrpou")]
        public string EDRPOU { get; set; }

        /// <summary>
        /// ИНН плательщика НДС; пустая строка, если его нет
        /// </summary>
        [JsonProperty("inn")]
        public string INN { get; set; }

        /// <summary>
        /// 1 for a single-tax payer, 0 otherwise.
        /// </summary>
        [JsonProperty("isfiz")]
        public int IsFiz { get; set; }

        /// <summary>
        /// Юридична адреса
        /// </summary>
        [JsonProperty("juradress")]
        public string JurAdress { get; set; }

        [JsonProperty("phonenumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("site")]
        public string Site { get; set; }

        /// <summary>
        /// The firm's logo as a base64 string, shown on receipts when IsShowLogo is 1.
        /// </summary>
        [JsonIgnore]
        public string LogoBlob { get; set; }

        [JsonIgnore]
        public int IsShowLogo { get; set; }
    }
}
