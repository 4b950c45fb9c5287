using System;
using Newtonsoft.Json;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Связь товара со ставкой налога; строки заменяются целиком при сохранении товара
    /// </summary>
    public class GoodsRate
    {
        [JsonProperty("goodsid")]
        public Guid GoodsID { get; set; }

        [JsonProperty("rateid")]
        public long RateID { get; set; }
    }
}
