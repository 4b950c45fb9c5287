/*
 * Mirrors an unmanaged slot-and-token description byte for byte. Sequential layout, Pack = 1 and
 * fixed-size inline strings make field order and widths part of the native contract, so reordering
 * or resizing any field shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	[Serializable]
	public struct UADonglesTokenInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
		public string ProviderName;

		public int SlotId;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string SlotDescription;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string SlotManufacturerID;

		/// <summary>
		/// Forced to a 4-byte integer so the enum takes exactly the width the native layout
		/// expects.
		/// </summary>
		[MarshalAs(UnmanagedType.I4)]
		public UADonglesSlotFlags SlotFlags;
		public UADonglesVersion SlotHardwareVersion;
		public UADonglesVersion SlotFirmwareVersion;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string TokenLabel;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string TokenManufacturerID;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string TokenModel;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string TokenSerialNumber;

		[MarshalAs(UnmanagedType.I4)]
		public UADonglesTokenFlags TokenFlags;
		public int MaxSessionCount;
		public int SessionCount;
		public int MaxRwSessionCount;
		public int RwSessionCount;
		public int MaxPinLen;
		public int MinPinLen;
		/// <summary>
		/// These counters are 64-bit, unlike the 32-bit session and PIN counts above, and each
		/// takes eight bytes at its packed offset.
		/// </summary>
		public long TotalPublicMemory;
		public long FreePublicMemory;
		public long TotalPrivateMemory;
		public long FreePrivateMemory;
		public UADonglesVersion TokenHardwareVersion;
		public UADonglesVersion TokenFirmwareVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string UtcTime;
		/// <summary>
		/// Nonzero means stationary, and UADongleId and the UseNamedKeys extension both read this
		/// same field as "use named keys".
		/// </summary>
		public int Stationary;

		public bool IsStationary => Stationary != 0;

		public override string ToString()
		{
			return "ProviderName: " + ProviderName + ", SlotId: " + SlotId + ", SlotFlags: " + SlotFlags + ", TokenLabel: " + TokenLabel + ", TokenSerialNumber: " + TokenSerialNumber + ", TokenFlags: " + TokenFlags;
		}
	}
}
