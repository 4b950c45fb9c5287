/*
 * Adapts a .NET Stream to the IRawDataStream interface and returns each Read result through an
 * unmanaged buffer that the wrapper owns. Logical positions start _SignSize bytes into the stream,
 * and an optional startAry replaces the first bytes the caller sees. GetLen sets a remaining-byte
 * counter that later Read calls are limited to. Seek and Write go straight to the wrapped stream.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace VELVARIA.Crypt
{
    public class CprsStreamWrap : IRawDataStream, IDisposable
    {

        private Stream _Wrapped;
        private int prevBufSize;
        private int bytesLast = -1;
        private byte[] _StartAry;
        private int _SignSize;

        private IntPtr curBuf = IntPtr.Zero;

        public CprsStreamWrap(Stream fStream)
        {
            _Wrapped = fStream;

        }

        public CprsStreamWrap(Stream fStream, byte[] startAry, int signSize)
        {
            _Wrapped = fStream;
            _StartAry = startAry;
            _SignSize = signSize;
        }

        /// <summary>
        /// A positive offset seeks to offset + _SignSize, and zero continues from the current
        /// position. The count the stream actually read is returned. outBlock stays valid only
        /// until a later Read needs a larger buffer or Dispose frees it. Example: after GetLen
        /// gives 1000, Read with count 4096 reads 1000 bytes, and the next Read is limited to 0.
        /// </summary>
        public int Read(out IntPtr outBlock, int offset, int count)
        {
            int readBytes = count;

            if (readBytes > bytesLast && bytesLast > -1) readBytes = bytesLast;

            byte[] b = new byte[readBytes];

            if (offset > 0)
                _Wrapped.Seek(offset + _SignSize,SeekOrigin.Begin);

            int curPos = (int)_Wrapped.Position - _SignSize;
            
            int readedBytes = _Wrapped.Read(b, 0, readBytes);

            if (_StartAry != null)
                if (curPos < _StartAry.Length)
                    Array.Copy(_StartAry, curPos, b, 0, Math.Min(_StartAry.Length - curPos, b.Length));

            outBlock = curBuf;


            bytesLast -= readedBytes;

            if (prevBufSize < readBytes)
            {
                if (curBuf != IntPtr.Zero) Marshal.FreeHGlobal(curBuf);

                outBlock = Marshal.AllocHGlobal(readBytes);
                curBuf = outBlock;
            }

            if (readBytes > 0)
                Marshal.Copy(b, 0, outBlock, readBytes);

            prevBufSize = readBytes;

            return readedBytes;
        }

        public long Seek(long offset, int origin)
        {
            return this._Wrapped.Seek(offset, (SeekOrigin)origin);    
        }

        public void Write(byte[] array, int offset, int count)
        {
            this._Wrapped.Write(array, offset, count);
        }

        public long GetLen()
        {

            bytesLast = (int)this._Wrapped.Length;
            return bytesLast;
        }

        /// <summary>
        /// Frees the unmanaged buffer, so any pointer that Read handed out earlier is invalid after
        /// this.
        /// </summary>
        public void Dispose()
        {
            if (curBuf != IntPtr.Zero) Marshal.FreeHGlobal(curBuf);
            curBuf = IntPtr.Zero;
            prevBufSize = 0;
            _Wrapped = null;
        }
    }
}
