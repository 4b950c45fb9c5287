/*
 * Serializable holder for one certificate's OCSP status, revocation data and issuer hashes, which
 * CTX_RequestOCSP copies out of the native UAOCSPCertInfo.
 */
using System;

namespace VELVARIA.Crypt
{
    [Serializable]
    public class CtxUaOcspCertInfo
    {
        public int CertStatus { get; set; }
        public int CrlReason { get; set; }
        public DateTime RevocationDate { get; set; }
        public DateTime ThisUpdate { get; set; }
        public string CertID { get; set; }
        public byte[] IssuerNameHash { get; set; }
        public byte[] IssuerKeyHash { get; set; }
    }
}
