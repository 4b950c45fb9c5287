/*
 * Lists the barcode symbologies the program distinguishes, EAN and Code types.
 */
namespace VELVARIA.Core.Models
{
    public enum BarcodeType
    {
        EAN13,
        EAN8,
        EAN128,
        Code39,
        Code128
    }
}
