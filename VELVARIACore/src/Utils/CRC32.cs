using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VELVARIA.Core.Utils
{
    /// <summary>
    /// Standard CRC-32 (IEEE 802.3: reflected polynomial 0xEDB88320, start and final XOR
    /// 0xFFFFFFFF), e.g. "123456789" gives 0xCBF43926.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        public static uint ComputeHash(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
                crc = Table[(byte)(crc ^ b)] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// CRC-32 of the text in code page 1251, as Crc64.GetCrc64Hash encodes it.
        /// </summary>
        public static uint GetCrc32Hash(string val)
        {
            return ComputeHash(Encoding.GetEncoding(1251).GetBytes(val));
        }

        /// <summary>
        /// Control number of an offline document: the CRC-32 of
        /// "seed,ddMMyyyy,HHmmss,localNum,fiscalNum,rroLocalNum[,sum][,prevDocHash]" (a null or
        /// empty sum or hash is left out with its comma), reduced to its last four decimal digits;
        /// 0 becomes 1.
        /// </summary>
        public static int CalculateControlNumber(string offlineSeed, string orderDate, string orderTime, long localNum,
            long rroFiscalNum, long rroLocalNum, string totalSum, string prevDocHash)
        {
            var parts = new List<string> { offlineSeed, orderDate, orderTime,
                localNum.ToString(CultureInfo.InvariantCulture), rroFiscalNum.ToString(CultureInfo.InvariantCulture), rroLocalNum.ToString(CultureInfo.InvariantCulture) };
            if (!string.IsNullOrEmpty(totalSum))
                parts.Add(totalSum);
            if (!string.IsNullOrEmpty(prevDocHash))
                parts.Add(prevDocHash);
            int control = (int)(GetCrc32Hash(string.Join(",", parts)) % 10000);
            return control == 0 ? 1 : control;
        }
    }
}
