/*
 * One cache entry in OCSPResponseCache: the parsed result, the raw response bytes and the expiry
 * time.
 */
using System;

namespace VELVARIA.Crypt
{
    public class OCSPresponse
    {
        public OcspCertInfo ocspCertInfo { get; set; }
        public byte[] ocspResponse { get; set; }
        public DateTime lifeTime { get; set; }
    }
}
