// Stand-in for the key device's signing library, which is not rebuilt here. "Signing" wraps the
// data in a plain envelope that names the signer's key id: the line "STANDIN-SIGNED <keyId>\n"
// followed by the data bytes unchanged. There is no cryptography. The stand-in fiscal server
// (stubs/FiscalServer) uses it to unwrap requests and sign its answers; whoever starts the core
// without the program (the tests) hands Sign and Unsign to LANLARELApi.Init.
using System;
using System.Text;

namespace VELVARIA.Stubs
{
    public static class StandInSigner
    {
        const string Mark = "STANDIN-SIGNED ";

        public static byte[] Sign(byte[] data, string keyId)
        {
            var head = Encoding.UTF8.GetBytes(Mark + keyId + "\n");
            var envelope = new byte[head.Length + data.Length];
            head.CopyTo(envelope, 0);
            data.CopyTo(envelope, head.Length);
            return envelope;
        }

        /// <summary>
        /// Returns the enveloped data and the signer's key id, or null (and a null key id) when
        /// the bytes are not an envelope.
        /// </summary>
        public static byte[] Unsign(byte[] signed, out string keyId)
        {
            keyId = null;
            var mark = Encoding.ASCII.GetBytes(Mark);
            if (signed == null || signed.Length < mark.Length || !signed.AsSpan(0, mark.Length).SequenceEqual(mark))
                return null;
            int end = Array.IndexOf(signed, (byte)'\n', mark.Length);
            if (end < 0)
                return null;
            keyId = Encoding.UTF8.GetString(signed, mark.Length, end - mark.Length);
            return signed.AsSpan(end + 1).ToArray();
        }
    }
}
