/*
 * Packed native layout of one certificate's OCSP status entry, with two inline 32-byte hashes and
 * two Unix-second timestamps that the getters convert to local DateTime values.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	[Serializable]
	public struct UAOCSPCertInfo
	{
		public int certStatus;

		public int crlReason;

		/// <summary>
		/// UIntPtr is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one, so this struct's
		/// size and later offsets follow process bitness.
		/// </summary>
		public UIntPtr revocationDate;

		public UIntPtr thisUpdate;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string certID;

		/// <summary>
		/// ByValArray stores exactly 32 bytes inline in the native struct.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] issuerNameHash;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] issuerKeyHash;

		public DateTime GetRevocationDate
		{
			get
			{
				DateTime dateTime = new DateTime(1970, 1, 1);
				dateTime = dateTime.AddSeconds((ulong)revocationDate);
				return dateTime.ToLocalTime();
			}
		}

		public DateTime GetThisUpdate
		{
			get
			{
				DateTime dateTime = new DateTime(1970, 1, 1);
				dateTime = dateTime.AddSeconds((ulong)thisUpdate);
				return dateTime.ToLocalTime();
			}
		}
	}
}
