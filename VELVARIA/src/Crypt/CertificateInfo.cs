/*
 * Holds identifying data of a certificate: serial, issuer, signer details, a numeric code and the
 * raw certificate bytes. The constructor sets _UsedAsCryptoOperKey, and while that flag is set the
 * getters of CertAppointment, SignerName, CertDRFO, PosName and CertCode throw
 * InvalidOperationException, whereas Serial, CertIssuer, CertEDRPOU, IssuerName, Sessional and
 * Cert read freely. CreateSearchKey fills only the freely readable serial, issuer and EDRPOU
 * fields.
 */
namespace VELVARIA.Crypt
{
	using System;

	[Serializable()]
	public class CertificateInfo
	{
		private bool _Sessional = true;
		private string _Serial;
		private CertAppointment _CertAppointment;
		private ACSKType _CertIssuer;
		private string _SignerName;
		private string _CertDRFO;
		private string _CertEDRPOU;
		private string _PosName;
		private long _CertCode = 0;
		private byte[] _Cert;

		/// <summary>
		/// Starts false but the constructor sets it to true; it is the guard checked by the
		/// throwing getters.
		/// </summary>
		private bool _UsedAsCryptoOperKey = false;
		private string _IssuerName;

		public CertificateInfo()
		{
			_UsedAsCryptoOperKey = true;
		}


		public bool Sessional
		{
			get { return _Sessional; }
			set { _Sessional = value; }
		}

		public string Serial
		{
			get { return _Serial; }
			set { _Serial = value; }
		}

		public CertAppointment CertAppointment
		{
			get
			{
				if (_UsedAsCryptoOperKey)
				{
					throw new InvalidOperationException("Object has been improperly initialized for this operation");
				}
				return _CertAppointment;
			}
		}

		public ACSKType CertIssuer
		{
			get { return _CertIssuer; }
		}

		public string SignerName
		{
			get
			{
				if (_UsedAsCryptoOperKey)
				{
					throw new InvalidOperationException("Object has been improperly initialized for this operation");
				}
				return _SignerName;
			}
		}

		public string CertDRFO
		{
			get
			{
				if (_UsedAsCryptoOperKey)
				{
					throw new InvalidOperationException("Object has been improperly initialized for this operation");
				}
				return _CertDRFO;
			}
		}

		public string CertEDRPOU
		{
			get { return _CertEDRPOU; }
		}

		public string PosName
		{
			get
			{
				if (_UsedAsCryptoOperKey)
				{
					throw new InvalidOperationException("Object has been improperly initialized for this operation");
				}
				return _PosName;
			}
		}

		public long CertCode
		{
			get
			{
				if (this._UsedAsCryptoOperKey)
				{
					throw new InvalidOperationException("Object has been improperly initialized for this operation");
				}
				return this._CertCode;
			}
			// The setter ignores the guard flag, so a code can be stored even when reading it back
			// throws.
			set
			{
				this._CertCode = value;
			}
		}

		public byte[] Cert
		{
			get
			{
				return this._Cert;
			}
			set
			{
				_Cert = value;
			}
		}

		/// <summary>
		/// Writes the private fields directly, as Serial is the only one of the three with a
		/// setter; nothing is checked, so null arguments are stored as given.
		/// </summary>
		public static CertificateInfo CreateSearchKey(string serial, ACSKType issuer, string EDRPOU)
		{
			CertificateInfo _info = new CertificateInfo();
			_info._Serial = serial;
			_info._CertIssuer = issuer;
			_info._CertEDRPOU = EDRPOU;

			return _info;
		}

		public string IssuerName
		{
			get { return _IssuerName; }
		}
	}
}
