/*
 * Server-side request manager, exposed as a MarshalByRefObject, that forwards OCSP and timestamp
 * calls to UniCryptWrapper. Each CTX_ method calls its native function twice. The first call
 * passes a null buffer to learn the needed length, and the second passes an array of that size,
 * which is trimmed if the final length is shorter. IsTspServerAvailable probes a host with a plain
 * TCP connect, and GetTSHosts returns a fixed list of timestamp service addresses.
 */
using System;
using System.Data;
using System.Net.Sockets;

namespace VELVARIA.Crypt
{
    public class UniCryptSrvReqMgr : MarshalByRefObject, IUniCryptSrvReq
    {
        private object _LastTSChkLock = new object();

        /// <summary>
        /// Passed as the last argument to both native OCSP calls in CTX_RequestOCSP, in place of
        /// that method's timeout parameter.
        /// </summary>
        private const int TSP_CHK_INTERVAL = 10;//Minutes

        private bool _IsTSPError = false;

        private DateTime _LastTSPCheck = DateTime.MinValue;

        /// <summary>
        /// Returns only the status code and the parsed info; the raw response and socket result
        /// from OCSP_Get are dropped.
        /// </summary>
        public int OCSP_CheckUnsigned(long userId, byte[] chkcertbuf, string host, ushort port, uint timeout, 
                                         out OcspCertInfo info)
        {
            byte[] dummy = null; int wsr;
            return UniCryptWrapper.OCSP_Get(userId, chkcertbuf, out info, out dummy, out wsr);
        }

        /// <summary>
        /// Forwards to the wrapper with fixed values for its trailing options and discards the
        /// wrapper's last two outputs.
        /// </summary>
        public int Timestamp_MakeP(long userId, int Nmr, byte[] pInBuf, out byte[] pOutBuf, out TTSSrvErrCdBits pSrvResp,
            out int pWSAResp, uint pTimeout)
        {
            return UniCryptWrapper.Timestamp_MakeP(userId, Nmr, pInBuf, out pOutBuf, out pSrvResp, out pWSAResp, pTimeout,
                false, 0, null, out _, out _);
        }

        /// <summary>
        /// The server counts as available when a TCP connection to its host and port opens
        /// within TSP_TIMEOUT seconds.
        /// </summary>
        public bool IsTspServerAvailable(long userId, string host, int port)
        {
            try
            {
                var url = UniCryptWrapper.MakeUrl(userId, host);
                var name = new Uri(url.Contains("://") ? url : "http://" + url).Host;
                using (var client = new TcpClient())
                {
                    // Wait returns false when the connect does not finish in time. A refused or
                    // unresolvable host throws and lands in the catch, so both cases report the
                    // server as unavailable.
                    return client.ConnectAsync(name, port).Wait(TimeSpan.FromSeconds(UniCryptWrapper.TSP_TIMEOUT)) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 and leaves pHost and pPort as they were passed in.
        /// </summary>
        public int GetTSPSERVERData(int Nmr, ref string pHost, ref ushort pPort)
        { return 0; }

        /// <summary>
        /// Builds a two-column table with one row for each of the twelve fixed entries, each with
        /// PORT 80; the SERVER values include a path after the host.
        /// </summary>
        public DataTable GetTSHosts()
        {
            DataTable rslt = new DataTable();
            rslt.Columns.Add("SERVER", typeof(string));
            rslt.Columns.Add("PORT", typeof(int));
            DataRow t;
            foreach (string h in new string[] {
"uakey.com.ua/services/tsp",
"acsk.privatbank.ua/services/tsp",
"acskidd.gov.ua/services/tsp",
"csk.uz.gov.ua/services/tsp",
"csk.uss.gov.ua/services/tsp",
"tsp.masterkey.ua/services/tsp",
"ca.informjust.ua/services/tsp",
"canbu.bank.gov.ua/services/tsp",
"csk.ukrsibbank.com/services/tsp",
"acsk.dpsu.gov.ua/services/tsp",
"ca.oschadbank.ua/public/tsa",
"ca.depositsign.com/services/tsp/dstu"})
            {
                t = rslt.NewRow();
                t["SERVER"] = h;
                t["PORT"] = 80;
                rslt.Rows.Add(t);
            }
            return rslt;
        }

        /// <summary>
        /// responseInfo and certInfo are filled only when both native calls succeed and otherwise
        /// stay null. response is null unless the second call succeeds.
        /// </summary>
        public int CTX_RequestOCSP(byte[] targetCert, out byte[] response, out CtxUaOcspBasicResponseInfo responseInfo,
            out CtxUaOcspCertInfo certInfo, out int WSAResponse, string host, int port, int timeout)
        {
            int res;
            UARecord[] targets = new UARecord[1];

            UAOCSPBasicResponseInfo resInfo = new UAOCSPBasicResponseInfo();
            UAOCSPCertInfo rCertInfo = new UAOCSPCertInfo();
            response = null;
            responseInfo = null;
            certInfo = null;
            unsafe
            {
                // Pinning targetCert keeps its address fixed while native code reads it through
                // targets[0] during both calls.
                fixed (byte* pTargetCert = targetCert)
                {
                    targets[0].data = (IntPtr) pTargetCert;
                    targets[0].datalen = targetCert.Length;

                    int respLen = 0;

                    res = UniCryptWrapper.UCLCTX_RequestOCSP.Invoke(targets, targets.Length, null, 0, null, 0, null, null,
                        ref respLen, ref resInfo, ref rCertInfo, out WSAResponse, host, port, TSP_CHK_INTERVAL);

                    if (res == 0)
                    {
                        response = new byte[respLen];

                        res = UniCryptWrapper.UCLCTX_RequestOCSP.Invoke(targets, targets.Length, null, 0, null, 0, null, response,
                        ref respLen, ref resInfo, ref rCertInfo, out WSAResponse, host, port, TSP_CHK_INTERVAL);

                        if (res == 0)
                        {
                            // The second call may report fewer bytes than the first, so the array
                            // is shrunk to the final length.
                            if (response.Length != respLen) Array.Resize<byte>(ref response, respLen);
                            responseInfo = new CtxUaOcspBasicResponseInfo() { Status = resInfo.status, ProducedAt = resInfo.GetProducedAt,
                                Nonce = resInfo.nonce, SignerKeyIdentifier = resInfo.signerKeyIdentifier, 
                                SignerSubject = resInfo.signerSubject };

                            certInfo = new CtxUaOcspCertInfo() { CertStatus = rCertInfo.certStatus, CrlReason = rCertInfo.crlReason, 
                            RevocationDate = rCertInfo.GetRevocationDate, ThisUpdate = rCertInfo.GetThisUpdate, CertID = rCertInfo.certID, 
                            IssuerNameHash = rCertInfo.issuerNameHash, IssuerKeyHash = rCertInfo.issuerKeyHash};

                        }
                        else
                            response = null;//Удаляем неверные данные у клиетна
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Uses the same two-pass size query as CTX_RequestOCSP but passes the caller's timeout.
        /// timestamp stays null if the first pass fails, and WSAResponse holds the value from the
        /// last call made.
        /// </summary>
        public int CTX_RequestTimestampExt(byte[] request, out byte[] timestamp, out int WSAResponse,
            string host, ushort port, int timeout)
        {
            int res;
            int tsLen = 0;
            timestamp = null;

            res = UniCryptWrapper.UCLCTX_RequestTimestampExt.Invoke(request, request.Length, null, ref tsLen,
        System.IntPtr.Zero, out WSAResponse, host, port, timeout);

            if (res != 0) return res;

            timestamp = new byte[tsLen];

            res = UniCryptWrapper.UCLCTX_RequestTimestampExt.Invoke(request, request.Length, timestamp, ref tsLen,
                System.IntPtr.Zero, out WSAResponse, host, port, timeout);

            if (res == 0 && tsLen != timestamp.Length) Array.Resize<byte>(ref timestamp, tsLen);
            
            return res;
        }
    }
}
