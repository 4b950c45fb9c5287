/*
 * Serializable holder for the OCSP basic response fields that CTX_RequestOCSP copies out of the
 * native UAOCSPBasicResponseInfo.
 */
using System;

namespace VELVARIA.Crypt
{
    [Serializable]
    public class CtxUaOcspBasicResponseInfo
    {
        public int Status { get; set; }
        public DateTime ProducedAt { get; set; }
        public string Nonce { get; set; }
        public string SignerKeyIdentifier { get; set; }
        public UASubjectInfo SignerSubject { get; set; }
    }
}
