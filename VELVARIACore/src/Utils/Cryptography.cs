/*
 * Holds an MD5-style state of four 32-bit words, along with helpers and event argument types for
 * it. Digest starts from the MD5InitializerConstant values and can render itself as hex text or as
 * 16 raw bytes. MD5Helper supplies the rotation and the byte swap used for that text. The two
 * event argument classes keep private copies of the data given to them.
 */
using System;

namespace VELVARIA.Core.Utils
{
    public sealed class Digest
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;

        public Digest()
        {
            A = (uint)MD5InitializerConstant.A;
            B = (uint)MD5InitializerConstant.B;
            C = (uint)MD5InitializerConstant.C;
            D = (uint)MD5InitializerConstant.D;
        }

        public override string ToString()
        {
            // Each word is byte-swapped before formatting, so 0x12345678 prints as "78563412". The
            // result is 32 uppercase hex digits in A, B, C, D order.
            return MD5Helper.ReverseByte(A).ToString("X8") +
                MD5Helper.ReverseByte(B).ToString("X8") +
                MD5Helper.ReverseByte(C).ToString("X8") +
                MD5Helper.ReverseByte(D).ToString("X8");
        }

        public byte[] GetBytes()
        {
            Byte[] result = new Byte[16];
            // BitConverter.GetBytes follows the platform byte order, so these bytes match the
            // order shown by ToString only on little-endian machines.
            Array.Copy(BitConverter.GetBytes(this.A), 0, result, 0, 4);
            Array.Copy(BitConverter.GetBytes(this.B), 0, result, 4, 4);
            Array.Copy(BitConverter.GetBytes(this.C), 0, result, 8, 4);
            Array.Copy(BitConverter.GetBytes(this.D), 0, result, 12, 4);
            return result;
        }
    }

    public sealed class MD5Helper
    {
        private MD5Helper() { }
        public static uint RotateLeft(uint uiNumber, ushort shift)
        {
            // C# masks shift counts to five bits, so a shift of 0 becomes uiNumber >> 0 | uiNumber
            // and returns the value unchanged. Rotating 0x80000001 by 1 gives 0x00000003.
            return (uiNumber >> (32 - shift)) | (uiNumber << shift);
        }
        public static uint ReverseByte(uint uiNumber)
        {
            // Swaps the byte order end to end: 0x12345678 becomes 0x78563412.
            return (uint)(((uiNumber & 0x000000ff) << 24) |
                (uint)((uiNumber & 0xff000000) >> 24) |
                (uint)((uiNumber & 0x00ff0000) >> 8) |
                (uint)((uiNumber & 0x0000ff00) << 8));
        }
    }

    public class MD5ChangingEventArgs : EventArgs
    {
        public readonly Byte[] NewData;
        public MD5ChangingEventArgs(Byte[] data)
        {
            // The copy keeps later changes to the caller's array from reaching the event data.
            Byte[] newData = new Byte[data.Length];
            for (Int32 i = 0; i < data.Length; i++)
            {
                newData[i] = data[i];
            }
            NewData = newData;
        }

        public MD5ChangingEventArgs(String data)
        {
            Byte[] newData = new Byte[data.Length];
            for (Int32 i = 0; i < data.Length; i++)
            {
                // Casting a char to Byte keeps only its low 8 bits, so characters above U+00FF
                // lose their high byte.
                newData[i] = (Byte)data[i];
            }
            NewData = newData;
        }
    }

    public class MD5ChangedEventArgs : EventArgs
    {
        public readonly Byte[] NewData;
        public readonly String FingerPrint;

        public MD5ChangedEventArgs(Byte[] data, String HashedValue)
        {
            Byte[] newData = new Byte[data.Length];
            for (Int32 i = 0; i < data.Length; i++)
            {
                newData[i] = data[i];
            }
            NewData = newData;
            FingerPrint = HashedValue;
        }

        public MD5ChangedEventArgs(String data, String HashedValue)
        {
            Byte[] newData = new Byte[data.Length];
            for (Int32 i = 0; i < data.Length; i++)
            {
                newData[i] = (Byte)data[i];
            }
            NewData = newData;
            FingerPrint = HashedValue;
        }
    }
}
