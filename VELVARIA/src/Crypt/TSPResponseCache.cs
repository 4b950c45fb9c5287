/*
 * Obtains a timestamp token for input data through the native crypto wrapper, picking one of three
 * request kinds by the TSPMethod value. Get first reads the certificate's extended structure and
 * stops on any error there, then calls the matching wrapper function. If that call fails with a
 * TSP connection error while a timestamp is not required, the error is cleared and useTSP is set
 * to false, so the caller can go on without a timestamp.
 */
namespace VELVARIA.Crypt
{
    public static class TSPResponseCache
    {
        /// <summary>
        /// Получение ответного буфера TSP
        /// </summary>
        public static int Get(long userId, byte[] inBuf, byte[] certBuf, bool requiredOCSPTSP, int signIndex, TSPMethod method, out byte[] OutBuf, out bool useTSP)
        {
            int err = 0;
            int dbg;
            string host = string.Empty;
            string hostURL = string.Empty;
            OutBuf = null;
            useTSP = true;

            UAExtCertInfo extCertInfo;
            // A parsing failure returns before any timestamp request, with OutBuf still null and
            // useTSP still true.
            err = UniCryptWrapper.UCL_Cert_GetExtStructB(certBuf, out extCertInfo);
            if (err != 0)
            {
                return err;
            }

            if (method == TSPMethod.Content)//for content time stamp
            {      
                err = UniCryptWrapper.CadesGetContentTS(userId, inBuf, certBuf, out OutBuf, out host, out hostURL, out dbg);
            }
            else if (method == TSPMethod.Signature)//for signature time stamp
            {
                TTSSrvErrCdBits bits;
                err = UniCryptWrapper.Timestamp_MakeP(userId, UniCryptWrapper.NmrDefaultCryptLib, inBuf, out OutBuf, out bits, out dbg, 5u, true, signIndex, certBuf, out hostURL, out host);
            }
                else if (method == TSPMethod.GovSignature)//for signature gov time stamp
            {
                err = UniCryptWrapper.UA1_AddTimestamp(userId, inBuf, certBuf, out OutBuf, out dbg, out hostURL, out host);
            }

            // Other errors, or a connection error when requiredOCSPTSP is true, are returned
            // unchanged with useTSP left true.
            if (UniCryptWrapper.IsTSPConnectError(err) && !requiredOCSPTSP)
            {
                useTSP = false;
                err = 0;
            }

            return err;
        } 

        public enum TSPMethod
        {
            Content,
            Signature,
            GovSignature
        }
    }
}
