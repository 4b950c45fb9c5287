/*
 * Base for models with a long primary key that is serialized as id and starts at zero.
 */
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    public abstract class ModelWithLong : BaseModel
    {
        [PrimaryKey]
        [JsonProperty("id")]
        public long ID { get; set; }

        public ModelWithLong()
        {
            this.ID = 0;
        }
    }
}
