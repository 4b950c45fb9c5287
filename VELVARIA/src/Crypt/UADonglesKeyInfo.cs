/*
 * Packed native layout of a key description made of three fixed-width ANSI strings that ToString
 * joins for display.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	[Serializable]
	public struct UADonglesKeyInfo
	{
		/// <summary>
		/// ByValTStr reserves 65 bytes inline including the terminator, so at most 64 characters
		/// survive marshaling.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string keyId;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 66)]
		public string keyIndex;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string keyLabel;

		public override string ToString()
		{
			return "Id: " + keyId + ", Index: " + keyIndex + ", Label: " + keyLabel;
		}
	}
}
