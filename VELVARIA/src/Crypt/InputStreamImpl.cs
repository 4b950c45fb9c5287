/*
 * Wraps a byte array as a COM-visible forward-only reader, where each Read returns the next slice
 * and advances the shared position.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class InputStreamImpl : IInputStream
	{
		private byte[] _Data;

		private int _Pos;

		public int Size
		{
			get
			{
				if (_Data != null)
				{
					return _Data.Length;
				}
				return 0;
			}
		}

		public InputStreamImpl(byte[] data)
		{
			_Data = data;
			_Pos = 0;
		}

		public object Read(int numOfBytes)
		{
			if (_Data == null)
			{
				return new byte[0];
			}
			// A request past the end is cut to the bytes left, so reads at the end return an empty
			// array.
			if (numOfBytes > _Data.Length - _Pos)
			{
				numOfBytes = _Data.Length - _Pos;
			}
			byte[] array = new byte[numOfBytes];
			Array.Copy(_Data, _Pos, array, 0, numOfBytes);
			_Pos += numOfBytes;
			return array;
		}
	}
}
