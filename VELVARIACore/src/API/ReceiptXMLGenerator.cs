/*
 * Internal implementation behind IReceiptXMLGenerator, one method per receipt XML variant, each
 * taking a Receipt and returning bytes.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.Core.API
{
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
