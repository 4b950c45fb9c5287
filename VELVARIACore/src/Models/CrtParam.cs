/*
 * A named, typed string value tied to a cash ID.
 */
namespace VELVARIA.Core.Models
{
    public class CrtParam
    {
        public int CashID { get; set; }

        public string ParamName { get; set; }

        public string Val { get; set; }

        public string Type { get; set; }
    }
}
