/*
 * Plain data holders for signing credentials: a certificate with its parsed info, a subclass
 * adding key bytes, a password and an optional token, and login data grouping certificates with a
 * register and a tax item.
 */
namespace VELVARIA.Crypt
{
	public class CertPair
	{
		public UAExtCertInfo CertInfo { get; set; }
		public byte[] Cert { get; set; }
	}

	public class CertKeyPair : CertPair
	{
		public byte[] Key { get; set; }
		public System.Security.SecureString Pass { get; set; }

		public UADonglesTokenInfo? token = null;
	}

	public class LANLARELLoginData
	{
		public System.Collections.Generic.List<CertKeyPair> Certs { get; set; }
		public CertKeyPair Cert { get; set; }
		public long RroId { get; set; }
		public string UserId { get; set; }

		public VELVARIA.LANLAREL.TaxObjectItem TaxItem { get; set; }
		public VELVARIA.LANLAREL.TransactionsRegistrarItem RRO { get; set; }

	}
}
