/*
 * Contract for turning a Receipt into XML bytes, in two format variants.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.Core.API
{
    public interface IReceiptXMLGenerator
    {
        byte[] GenerateSalesReceipOldtXML(Receipt receipt);
        byte[] GenerateSalesReceiptXML(Receipt receipt);
    }
}
