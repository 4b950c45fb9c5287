/*
 * A GUID-keyed record linking a user ID to a business unit.
 */
namespace VELVARIA.Core.Models
{
    public class BusinessUnitUser : ModelWithGUID
    {
        public string UserID { get; set; }
        public long BusinessUnitID { get; set; }
    }
}
