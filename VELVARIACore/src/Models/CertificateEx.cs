/*
 * A certificate extended with contact fields and a comment; FIO is computed from Name and is not
 * stored.
 */
using VELVARIA.Core.Utils;
using SQLite;

namespace VELVARIA.Core.Models
{
    public class CertificateEx : Certificate
    {
        public string PhoneNumber { get; set; }
        public string Email { get; set; }

        [Ignore]
        public string FIO => TextUtil.GenerateFIO(Name);

        public string Comment { get; set; }
    }
}
