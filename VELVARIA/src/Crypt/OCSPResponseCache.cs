/*
 * Caches OCSP results by certificate subject key identifier for ten minutes, shared across threads
 * under a reader-writer lock. Get parses the certificate and serves a live cache entry if one
 * exists. Otherwise it queries OCSP and stores the result only when it carries no error code. A
 * connection failure is reported through info.ErrorCode instead of ending the call, and it becomes
 * success with DisableOCSP set when the caller does not require the check.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VELVARIA.Crypt
{
    public static class OCSPResponseCache
    {
        private static ReaderWriterLock _lock = new ReaderWriterLock();

        private static Dictionary<string,OCSPresponse> Responses = new Dictionary<string,OCSPresponse>();

        public static int Get(long userId, byte[] chkcertbuf, bool requiredOCSPTSP, out OcspCertInfo info,
            out byte[] ocspResponse)
        {
            int ret = 0;

            bool upgraded = false;

            info = new OcspCertInfo();
            ocspResponse = null;

            UAExtCertInfo certInfo;
            // Returns before the lock is taken if the certificate cannot be parsed, and info is
            // then a new empty object.
            ret = UniCryptWrapper.UCL_Cert_GetExtStructB(chkcertbuf, out certInfo);
            if (ret != 0) return ret;

            _lock.AcquireReaderLock(System.Threading.Timeout.Infinite);

            try
            {
                OCSPresponse ocspresp = null;
      
                //See response in the cache
                if (!Responses.TryGetValue(certInfo.subjectKeyIdentifier, out ocspresp) 
                    || ocspresp.lifeTime < DateTime.Now)
                {
                    int WSAResponse;
                    // The query runs while only the reader lock is held, so two threads that miss
                    // on the same key can both send a query.
                    ret = UniCryptWrapper.OCSP_Get(userId, chkcertbuf, out info, out ocspResponse, out WSAResponse);
                    ocspresp = new OCSPresponse();

                    if (ret != 0)
                    {
                        if (UniCryptWrapper.IsTSPConnectError(ret))
                            info.ErrorCode = ret;//Отказ связи и флаг ошибки
                        else
                            return ret;
                    }

                    ocspresp.ocspCertInfo = info;
                    ocspresp.ocspResponse = ocspResponse;
                    ocspresp.lifeTime = DateTime.Now.AddMinutes(10);

                    upgraded = true;
                    // Results with a nonzero ErrorCode, such as connection failures, are not
                    // stored, so the next call for that key sends the query again.
                    _lock.UpgradeToWriterLock(Timeout.Infinite);

                    //Soft error
                    if (info.ErrorCode == 0)
                        Responses[certInfo.subjectKeyIdentifier] = ocspresp;
                }
                else
                {
                    info = ocspresp.ocspCertInfo;
                    ocspResponse = ocspresp.ocspResponse;

                    if (info.ErrorCode > 0) ret = info.ErrorCode;
                }
            }
            finally
            {
                if (upgraded)
                    _lock.ReleaseWriterLock();
                else
                    _lock.ReleaseReaderLock();
            }

            if (UniCryptWrapper.IsTSPConnectError(ret) && !requiredOCSPTSP)
            {
                info.DisableOCSP = true;
                ret = 0;
            }

            return ret;
        }
    }
}
