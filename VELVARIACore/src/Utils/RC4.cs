/*
 * RC4 stream cipher: EncryptInitalize builds a 256-byte permutation from the key, and
 * EncryptOutput XORs each data byte with the keystream. XOR is its own inverse, so Encrypt and
 * Decrypt run the same path. The string overloads add UTF-16 encoding for key and data and Base64
 * for the ciphertext.
 */
using System;
using System.Linq;
using System.Text;

namespace VELVARIA.Core.Utils
{
    public static class RC4
    {
        public static string Encrypt(string key, string data)
        {
            var encoding = Encoding.Unicode;
            return Convert.ToBase64String(Encrypt(encoding.GetBytes(key), encoding.GetBytes(data)));
        }
        public static string Decrypt(string key, string data)
        {
            var encoding = Encoding.Unicode;
            return encoding.GetString(Encrypt(encoding.GetBytes(key), Convert.FromBase64String(data)));
        }
        public static byte[] Encrypt(byte[] key, byte[] data)
        {
            return EncryptOutput(key, data).ToArray();
        }
        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            return EncryptOutput(key, data).ToArray();
        }

        private static byte[] EncryptInitalize(byte[] key)
        {
            var s = Enumerable.Range(0, 256)
                .Select(i => (byte)i)
                .ToArray();

            for (int i = 0, j = 0; i < 256; i++)
            {
                // The key bytes repeat cyclically over the 256 steps. An empty key makes i %
                // key.Length throw DivideByZeroException.
                j = (j + key[i % key.Length] + s[i]) & 255;

                Swap(s, i, j);
            }

            return s;
        }

        private static System.Collections.Generic.IEnumerable<byte> EncryptOutput(byte[] key, System.Collections.Generic.IEnumerable<byte> data)
        {
            byte[] s = EncryptInitalize(key);

            int i = 0;
            int j = 0;

            // Select is lazy and its lambda changes the captured i, j and s. The keystream
            // therefore advances only as ToArray enumerates, one step per byte.
            return data.Select((b) =>
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                Swap(s, i, j);
                return (byte)(b ^ s[(s[i] + s[j]) & 255]);
            });
        }

        private static void Swap(byte[] s, int i, int j)
        {
            var c = s[i];

            s[i] = s[j];
            s[j] = c;
        }
    }
}
