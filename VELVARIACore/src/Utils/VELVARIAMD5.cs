using System;
using System.Security.Cryptography;
using System.Text;

namespace VELVARIA.Core.Utils
{
    /// <summary>
    /// MD5 of a buffer, or of a string's UTF-8 bytes as upper-case hex (the form Digest.ToString
    /// writes).
    /// </summary>
    public static class VELVARIAMD5
    {
        public static byte[] ComputeHash(byte[] data)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(data);
        }

        public static string ComputeHashString(string text)
        {
            return BitConverter.ToString(ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
    }
}
