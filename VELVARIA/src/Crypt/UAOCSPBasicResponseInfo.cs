/*
 * Packed native layout of an OCSP basic response summary, whose producedAt holds Unix seconds that
 * GetProducedAt converts to local time.
 */
using System;
using System.Runtime.InteropServices;
namespace VELVARIA.Crypt
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
	[Serializable]
	public struct UAOCSPBasicResponseInfo
	{
		public int status;

		public UIntPtr producedAt;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string nonce;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string signerKeyIdentifier;

		public UASubjectInfo signerSubject;

		public DateTime GetProducedAt
		{
			get
			{
				// This base has unspecified kind, which ToLocalTime treats as UTC, so producedAt
				// 86400 becomes 2 January 1970 00:00 UTC, shifted to local time.
				DateTime dateTime = new DateTime(1970, 1, 1);
				dateTime = dateTime.AddSeconds((ulong)producedAt);
				return dateTime.ToLocalTime();
			}
		}
	}
}
