/*
 * Collects bytes written through a COM interface into a fixed buffer, which SetSize must allocate
 * before any Write, and exposes the filled buffer through Data.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IOutputStream))]
	[ComVisible(true)]
	public class OutputStreamImpl : IOutputStream, IDisposable
	{
		private const int COLLECT_MARK = 1048576;

		private byte[] _Data;

		private int _Pos;

		public byte[] Data
		{
			get
			{
				return _Data;
			}
		}

		public OutputStreamImpl()
		{
			_Data = null;
			_Pos = 0;
		}

		/// <summary>
		/// Replaces any earlier buffer and resets the position, so earlier writes are discarded.
		/// </summary>
		public void SetSize(int numOfBytes)
		{
			_Data = new byte[numOfBytes];
			_Pos = 0;
		}

		public void Write(int numOfBytes, object data)
		{
			// Bytes beyond the buffer's end are dropped without error, which keeps the copy inside
			// the allocated size.
			if (numOfBytes > _Data.Length - _Pos)
			{
				numOfBytes = _Data.Length - _Pos;
			}
			Array.Copy((byte[])data, 0, _Data, _Pos, numOfBytes);
			_Pos += numOfBytes;
		}

		public void Dispose()
		{
			if (_Data != null)
			{
				_ = _Data.Length;
			}
			_Data = null;
			_Pos = 0;
		}
	}
}
