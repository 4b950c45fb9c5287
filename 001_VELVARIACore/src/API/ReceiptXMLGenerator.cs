using VELVARIA.Core.Models;
using VELVARIA.Core.Properties;
using VELVARIA.Core.Shared;

namespace VELVARIA.Core.API
{
    /// <summary>
    /// Both methods always return null, so callers get no XML bytes.
    /// </summary>
    internal class ReceiptXMLGenerator : IReceiptXMLGenerator
    {
        public byte[] GenerateSalesReceipOldtXML(Receipt receipt)
        {
            return null;
        }

        public byte[] GenerateSalesReceiptXML(Receipt receipt)
        {
            return null;
        }
    }
}
