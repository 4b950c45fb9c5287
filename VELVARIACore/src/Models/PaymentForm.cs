/*
 * Database lookup row that pairs an integer primary key with a display name.
 */
using SQLite;

namespace VELVARIA.Core.Models
{
    public class PaymentForm
    {
        [PrimaryKey]
        public int ID { get; set; }

        public string Name { get; set; }
    }
}
