using System;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models {
    /// <summary>
    /// Позиция прайс-листа с последней ценой
    /// </summary>
    public class Price: ModelWithGUID, ISyncTwoWayModel {

        /// <summary>
        /// Товар
        /// </summary>
        [JsonProperty("goodsid")]
        public Guid GoodsID { get; set; }

        /// <summary>
        /// Торговая точка
        /// </summary>
        [JsonProperty("businessunitid")]
        public Int64 BusinessUnitID { get; set; }

        /// <summary>
        /// Цена, которая будет подставлена в чек
        /// </summary>
        [JsonProperty("sum")]
        public Decimal Sum { get; set; }

        [JsonProperty("sumin")]
        public Decimal SumIn { get; set; }

        [JsonProperty("trademargin")]
        public Decimal TradeMargin { get; set; }

        [JsonProperty("quantity")]
        public Decimal Quantity { get; set; }

        /// <summary>
        /// Start and end of the price's validity period; a null bound leaves that side of the
        /// period open.
        /// </summary>
        [JsonProperty("begdate")]
        public DateTime? BegDate { get; set; }


        [JsonProperty("enddate")]
        public DateTime? EndDate { get; set; }

        [JsonProperty("status")]
        public Int32 Status { get; set; }

        [JsonProperty("clientsyncdate")]
        public DateTime? ClientSyncDate { get; set; }

        /// <summary>
        /// Используется только в интерфейсе.
        /// Получение даты, когда цена становится архивной
        /// </summary>
        [Ignore, JsonIgnore]
        public DateTime? ArchiveDate => this.EndDate;

        //Свойство, которое показывает, если в позиции Id равен 0
        //Используется, когда при определении из руководства элемента
        //можно в список добавить пустой элемент, который помечается как empty=true
        [Ignore, JsonIgnore]
        public Boolean IsEmpty => ID == Guid.Empty;

        //Используется только для чтения в устройстве
        [Ignore, JsonIgnore]
        public String BusinessUnitName { get; set; }

        //Используется только для чтения в устройстве
        [Ignore, JsonIgnore]
        public String PeriodString { get; set; }
    }
}
