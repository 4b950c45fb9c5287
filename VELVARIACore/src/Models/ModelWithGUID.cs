/*
 * Base for models with a GUID primary key; FromDatabase turns true once ID differs from
 * Guid.Empty, which the constructor sets.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    public abstract class ModelWithGUID : BaseModel
    {
        [PrimaryKey]
        [JsonProperty("id")]
        public Guid ID { get; set; }

        public ModelWithGUID()
        {
            this.ID = Guid.Empty;
        }

        [Ignore]
        [JsonIgnore]
        public bool FromDatabase => this.ID != Guid.Empty;
    }
}
