/*
 * Encrypts a SecureString to AES bytes and back, taking the key and IV as Base64 text held in
 * SecureStrings. Each secret is opened only inside a UseDecryptedSecureString callback, which
 * copies it into a pinned string and zeroes that string afterwards. Crypt writes the text through
 * a StreamWriter and Decrypt reads it back char by char, so both need the same key, IV and text
 * encoding.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace VELVARIA.Core.Utils
{
    public static class AESHelper
    {
        public static byte[] Crypt(SecureString text, SecureString key, SecureString iv)
        {
            byte[] encrypted;

            using (Aes aesAlg = Aes.Create())
            {
                // The decoded key must be 16, 24 or 32 bytes and the IV 16 bytes, or the Aes
                // setters throw.
                aesAlg.Key = key.UseDecryptedSecureString(s => Convert.FromBase64String(s));
                aesAlg.IV = iv.UseDecryptedSecureString(s => Convert.FromBase64String(s));

                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // The lambda writes at once because the string is wiped as soon as it
                            // returns.
                            text.UseDecryptedSecureString(s => swEncrypt.Write(s));
                        }

                        // The array is taken after the writer's using block ends. Disposing the
                        // writer closes the CryptoStream, which flushes the final padded block; an
                        // earlier read would miss the last block.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            return encrypted;
        }

        public static SecureString Decrypt(byte[] encrypted, SecureString key, SecureString iv)
        {
            SecureString ss = new SecureString();

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key.UseDecryptedSecureString(s => Convert.FromBase64String(s));
                aesAlg.IV = iv.UseDecryptedSecureString(s => Convert.FromBase64String(s));

                var decrypter = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(encrypted))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decrypter, CryptoStreamMode.Read))
                    {
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Each char is read one by one straight into the SecureString, so the
                            // plaintext never forms one whole managed string. Read returns -1 at
                            // the end.
                            int next;
                            while ((next = srDecrypt.Read()) >= 0)
                            {
                                ss.AppendChar((char)next);
                            }
                        }
                    }
                }
            }

            return ss;
        }

        /// <summary>
        /// Returns the action's result. The string the action receives is zeroed in finally, so the
        /// action must copy out what it needs, as the Base64 decodes above do, and must not keep
        /// the string.
        /// </summary>
        public static T UseDecryptedSecureString<T>(this SecureString secureString, Func<string, T> action)
        {
            int length = secureString.Length;
            IntPtr sbPtr = IntPtr.Zero;
            string str = new String('\0', length);
            // Pinned so that the raw writes and the final zeroing both reach one fixed address.
            GCHandle gch = GCHandle.Alloc(str, GCHandleType.Pinned);
            IntPtr strPtr = gch.AddrOfPinnedObject();

            try
            {   // convert secure string into a normal string
                sbPtr = Marshal.SecureStringToBSTR(secureString);

                for (int i = 0; i < secureString.Length; i++)
                {
                    // UTF-16 chars take two bytes, so char i sits at byte offset i * 2 in both
                    // buffers.
                    short unicodeChar = Marshal.ReadInt16(sbPtr, i * 2);
                    Marshal.WriteInt16(strPtr, i * 2, unicodeChar);
                }

                return action(str);
            }
            finally
            {   
                // set the string memory to '/0'
                Marshal.Copy(new byte[length * 2], 0, strPtr, length * 2);
                gch.Free();
                // Ptr is unmanaged and string is managed, different handling
                Marshal.ZeroFreeBSTR(sbPtr);
            }
        }

        /// <summary>
        /// Проводит действия с SecureString после его дешифрования.
        /// </summary>
        /// <param name="secureString">SecureString.</param>
        /// <param name="action">Action.</param>
        public static void UseDecryptedSecureString(this SecureString secureString, Action<string> action)
        {
            // Adapts the Action to the Func overload by returning a dummy 0, so that overload does
            // the decrypting and wiping.
            UseDecryptedSecureString(secureString, s => { action(s); return 0; });
        }
    }
}
