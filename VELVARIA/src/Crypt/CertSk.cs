/*
 * Pairs a certificate with its private key bytes and password, built only through the two
 * CreateAsCryptKey factories, and parses the certificate details lazily through UniCryptWrapper,
 * caching them once parsing succeeds.
 */
using System;

namespace VELVARIA.Crypt
{
	public class CertSk : CertificateInfo, IComparable<CertSk>
	{
		private UACertInfo? _Info;

		private CertSk() { }

		public static CertSk CreateAsCryptKey(byte[] cert, byte[] sk, string pwd)
		{
			var info = new CertSk();

			info.Cert = cert;
			info.Sk = sk;
			info.Pwd = pwd;
			info.CreatedAsCryptKey = true;

			return info;
		}

		public static CertSk CreateAsCryptKey(byte[] cert, byte[] sk, UADongleId token, string pwd)
		{
			var info = new CertSk();

			info.Cert = cert;
			info.Sk = sk;
			info.Token = token;
			info.Pwd = pwd;
			info.CreatedAsCryptKey = true;

			return info;
		}

		public byte[] Sk { get; set; }

		public string Pwd { get; set; }

		public bool CreatedAsCryptKey;

		public UADongleId Token { get; set; }

		public UACertInfo CertInfo
		{
			get
			{
				if (!_Info.HasValue)
				{
					// A nonzero parser result returns a default struct without caching, so the
					// next read of CertInfo tries parsing again.
					if (UniCryptWrapper.UCL_Cert_GetStructB(Cert, out UACertInfo inf) != 0)
						return default(UACertInfo);

					_Info = inf;
				}
				return _Info.Value;
			}            
		}

		public int CompareTo(CertSk other)
		{
			return this.CertCode.CompareTo(other.CertCode);
		}
	}
}
