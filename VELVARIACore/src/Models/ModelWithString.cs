/*
 * Base for models with a string primary key that starts as an empty string.
 */
using SQLite;

namespace VELVARIA.Core.Models
{
    public abstract class ModelWithString : BaseModel
    {
        [PrimaryKey]
        public string ID { get; set; }

        public ModelWithString()
        {
            this.ID = string.Empty;
        }
    }
}
