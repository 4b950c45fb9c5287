/*
 * Converts strings to and from Base64 through the Windows-1251 code page. PackString and
 * UnPackString are aliases for the two directions.
 */
using System;
using System.Text;

namespace VELVARIA.Core.Utils
{
    public static class StringExtension
    {
        public static string ToBase64String(this string val)
        {
            // Characters outside code page 1251 are replaced by the encoder's fallback before the
            // bytes are Base64-encoded.
            return Convert.ToBase64String(Encoding.GetEncoding(1251).GetBytes(val));
        }

        public static string PackString(this string val)
        {
            return val.ToBase64String();
        }

        public static string FromBase64String(this string val)
        {
            var result = val;
            try
            {
                Byte[] bytes = Convert.FromBase64String(val);
                result = Encoding.GetEncoding(1251).GetString(bytes);
            }
            catch (Exception ex)
            {
                // Invalid Base64, or a null input, is logged, and the input is returned unchanged
                // instead of throwing.
                Logger.LogError(ex.Message);
            }

            return result;
        }

        public static string UnPackString(this string val)
        {
            return val.FromBase64String();
        }
    }
}
