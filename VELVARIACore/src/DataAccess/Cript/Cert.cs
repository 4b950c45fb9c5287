/*
 * Both certificate lookups ignore the serial number and return fixed results: -1 and null.
 */
namespace VELVARIA.Core.DataAccess.Cript
{
    public static class Cert
    {
        public static int GetCertACSK(string iUserSerialNumber)
        {
            return -1;
        }

        public static byte[] GetCertRoot(string iUserSerialNumber)
        {
            return null;
        }
    }
}
