/*
 * Wraps a native CAdES library for the static UniCryptWrapper class. It verifies signed containers
 * and extracts their signer certificates, timestamps, OCSP data and content; decrypts enveloped
 * data; splits a multi-signer container; attaches timestamps and OCSP responses; reads
 * certificates and keys from PB containers; and manages token initialisation and enumeration. Most
 * native calls use two passes: the first passes a null output to learn the size, then the code
 * allocates and calls again, and trims the array to the size actually written. Container details
 * from UCLCTX_GetContainerInfos are pointer/length records into a caller-supplied scratch buffer,
 * so they are read only while that buffer is pinned or allocated. Token work may be forwarded to
 * srvTokens in another application domain, and Dongles_Init/Dongles_Term share a reference count
 * guarded by _locker.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using VELVARIA.Core.Utils;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        #region 'CAdES'


        #region 'Check signers'

        /// <summary>
        /// Verifies every signer and then collects three parallel lists, one entry per signer in
        /// container order: the certificate, the signature timestamp and the matching OCSP
        /// certificate status. It also returns the embedded content and any content timestamp. When
        /// the container has no signers it returns CRYPT_OK with the lists still null. Any
        /// exception becomes 10.
        /// </summary>
        public static int CadesCheckSign(byte[] inBuf, out List<byte[]> signersCert, out UATSInfo contentTimestamp,
            out List<UATSInfo> signersTimestamp, out List<UAOCSPCertInfo> signersOCSP, out byte[] outBuf)
        {
            int res;
            // SV receives one verification code per signer. count passes its capacity of 256 in
            // and comes back as the number of signers.
            var SV = new int[256];
            var count = 256;

            signersCert = null;
            // Starts as Unknown so the caller gets a defined status when no signer carries a
            // decodable content timestamp.
            contentTimestamp = new UATSInfo()
            {
                status = TenTspResponseStatus.Unknown
            };
            signersTimestamp = null;
            signersOCSP = null;

            outBuf = null;

            // Verification and extraction run under _lockerInit, so concurrent calls into this
            // method are serialized.
            lock (_lockerInit)
            {
                try
                {
                    // TranslateError maps the native verify result to this wrapper's error codes
                    // before it is compared with CRYPT_OK.
                    res = TranslateError(UCLCTX_Verify(inBuf, inBuf.Length, SV, ref count));
                    if (res != CRYPT_OK) return res;

                    if (count > 0)
                    {
                        // The first signer whose code maps to an error ends the method with that
                        // error, and all three lists stay null.
                        for (var n = 0; n < count; n++)
                        {
                            var verifyError = UACADESConst.VrToCryptError(SV[n]);
                            if ((int) verifyError != CRYPT_OK) return (int) verifyError;
                        }

                        signersCert = new List<byte[]>(count);
                        signersTimestamp = new List<UATSInfo>(count);
                        signersOCSP = new List<UAOCSPCertInfo>(count);

                        var record = new UARecordP();
                        // The scratch block is twice the input length. Every pointer in infos
                        // points into it, so all Marshal.Copy calls must stay inside the fixed
                        // block below.
                        record.datalen = inBuf.Length * 2;
                        unsafe
                        {
                            fixed (byte* ptr = new byte[record.datalen])
                            {
                                record.data = (IntPtr) ptr;

                                // The first call passes null infos only to refresh count. The
                                // second call fills an array of exactly that size.
                                res = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, null, ref count, record);
                                if (res != CRYPT_OK)
                                    return res;

                                var infos = new UACADESInfo[count];
                                res = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, infos, ref count, record);
                                if (res != CRYPT_OK)
                                    return res;


                                foreach (var info in infos)
                                {
                                    var tsp = new UATSInfo();
                                    var ocsp = new UAOCSPCertInfo();
                                    byte[] cert;

                                    // Each signer that carries a decodable content timestamp
                                    // overwrites contentTimestamp, so a later signer wins over an
                                    // earlier one.
                                    if (info.contentTS.data != IntPtr.Zero)
                                    {
                                        UATSInfo tmp_tsp = new UATSInfo();
                                        res = UCLCTX_GetTimestampInfoPtr(info.contentTS.data, info.contentTS.datalen,
                                            ref tmp_tsp);
                                        if (res == CRYPT_OK) contentTimestamp = tmp_tsp;
                                    }

                                    // є дані підпису і він має довжину - намагаємося піддобрати штамп
                                    if (info.signatureTS.data != IntPtr.Zero && info.signatureTS.datalen != 0)
                                    {
                                        res = UCLCTX_GetTimestampInfoPtr(info.signatureTS.data,
                                            info.signatureTS.datalen, ref tsp);
                                        // A signature timestamp that fails to parse is reported as
                                        // Unknown rather than aborting the check.
                                        if (res != CRYPT_OK) tsp.status = TenTspResponseStatus.Unknown;
                                    }
                                    else
                                    {
                                        tsp.status = TenTspResponseStatus.Unknown;
                                    }

                                    // A signer with no certificate ends the method with 10. The
                                    // lists keep whatever earlier signers were added.
                                    if (info.signerCert.data == IntPtr.Zero || info.signerCert.datalen == 0)
                                        return 10;
                                    cert = new byte[info.signerCert.datalen];
                                    Marshal.Copy(info.signerCert.data, cert, 0, cert.Length);

                                    // certStatus 2 stays in place unless an OCSP entry whose
                                    // certID equals the certificate serial number replaces ocsp.
                                    ocsp.certStatus = 2;
                                    // Each non-empty OCSP response is parsed twice: first to get
                                    // the number of certificate entries, then to fill them. The
                                    // serial number comes from the signer certificate's extended
                                    // structure. The inner break stops at the first match within
                                    // one response, but a later response can still overwrite it.
                                    foreach (var o in info.ocsps)
                                    {
                                        if (o.data != IntPtr.Zero && o.datalen != 0)
                                        {
                                            var str = new UAOCSPBasicResponseInfo();
                                            int num = 0;
                                            res = UCLCTX_GetOCSPResponseInfo(o.data, o.datalen, ref str, null, ref num);
                                            if (res == CRYPT_OK && num > 0)
                                            {
                                                var ocspCertInfos = new UAOCSPCertInfo[num];
                                                UAExtCertInfo ext;
                                                res = UCLCTX_GetOCSPResponseInfo(o.data, o.datalen, ref str,
                                                    ocspCertInfos, ref num);
                                                if (res == CRYPT_OK && num > 0 &&
                                                    UCL_Cert_GetExtStructB(cert, out ext) == CRYPT_OK)
                                                {
                                                    foreach (var uiCert in ocspCertInfos)
                                                    {
                                                        if (uiCert.certID == ext.serialNumber)
                                                        {
                                                            ocsp = uiCert;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // The three lists are appended together, so index k in each
                                    // refers to the same signer.
                                    signersCert.Add(cert);
                                    signersTimestamp.Add(tsp);
                                    signersOCSP.Add(ocsp);

                                    // outBuf takes the content of the first signer that has
                                    // non-empty content. It stays null when no signer has any, as
                                    // with a detached signature.
                                    if (outBuf == null)
                                    {
                                        if (info.content.data != IntPtr.Zero && info.content.datalen != 0)
                                        {
                                            outBuf = new byte[info.content.datalen];
                                            Marshal.Copy(info.content.data, outBuf, 0, outBuf.Length);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    return 10;
                }
            }

            return CRYPT_OK;
        }

        /// <summary>
        /// Passes straight through to the native timestamp parser. Its result code is not
        /// translated.
        /// </summary>
        public static int CadesGetTimestampInfoPtr(IntPtr timestamp, int timestampLen, ref UATSInfo info)
        {
            return UCLCTX_GetTimestampInfoPtr(timestamp, timestampLen, ref info);
        }

        #endregion

        #region 'Decrypt'

        /// <summary>
        /// Overload without a token. The literal 0 selects the private overload, with key tag 0.
        /// </summary>
        public static int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf,
            byte[] SKBuf, string Pwd, byte[] CertBuf)
        {
            return CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, 0, Pwd, CertBuf);
        }

        /// <summary>
        /// CheckSkDonglePair runs first. A remote-slot token is served by srvTokens in the other
        /// domain, with the password AES-encrypted and sent together with its IV. A local token may
        /// first be connected to get a key tag, which replaces SKBuf. The key is disconnected in
        /// finally even when decryption throws. Without a token, SKBuf is used directly.
        /// </summary>
        public static int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf,
            byte[] SKBuf, UADongleId token, string Pwd, byte[] CertBuf)
        {
            CheckSkDonglePair(SKBuf, token);
            int res;
            if (token != null)
            {
                if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                {
                    Dongles_AesEncryptPassword(srvTokens, Pwd, out var pwd, out var iv);
                    return srvTokens.CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, token, null, pwd, iv, CertBuf);
                }

                var keyTag = 0;
                if (Dongles_UseConnectKey(token))
                {
                    // If the connection fails, both outputs are set to null before returning,
                    // because out parameters must be assigned.
                    res = Dongles_ConnectKey(token, Pwd, out keyTag);
                    if (res != CRYPT_OK)
                    {
                        OutBuf = null;
                        SenderCertBuf = null;
                        return res;
                    }
                }

                try
                {
                    // SKBuf is passed as null here, so the private overload sends keyTag to the
                    // native call in place of the key length.
                    res = CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, null,
                        keyTag, Pwd, CertBuf);
                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(keyTag);
                    }
                }
            }
            else
            {
                res = CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, 0, Pwd, CertBuf);
            }

            return res;
        }

        /// <summary>
        /// Reads the originator certificate first, because UCLCTX_DecryptData takes it as input.
        /// Both the certificate and the decrypted data are fetched in two passes and trimmed.
        /// CertBuf must not be null, since its Length is read.
        /// </summary>
        static int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf,
            byte[] SKBuf, int keyTag, string Pwd, byte[] CertBuf)
        {
            int res;
            var outBufSize = 0;
            int senderCertBufSize = 0;

            OutBuf = null;
            SenderCertBuf = null;

            // Get Sender cert buffer size
            res = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, null, ref senderCertBufSize);
            if (res != CRYPT_OK) return res;
            // The size pass may report an upper bound. The resize below trims the array to the
            // length actually written.
            SenderCertBuf = new byte[senderCertBufSize];

            // Get Sender cert 
            res = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, SenderCertBuf, ref senderCertBufSize);
            if (res != CRYPT_OK) return res;
            if (SenderCertBuf.Length != senderCertBufSize)
                Array.Resize(ref SenderCertBuf, senderCertBufSize);

            // Get out buffer size
            res = TranslateError(UCLCTX_DecryptData(InBuf, InBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag,
                Pwd, SenderCertBuf, SenderCertBuf.Length, CertBuf, CertBuf.Length, null, ref outBufSize));
            if (res != CRYPT_OK) return res;

            OutBuf = new byte[outBufSize];

            res = TranslateError(UCLCTX_DecryptData(InBuf, InBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag,
                Pwd, SenderCertBuf, SenderCertBuf.Length, CertBuf, CertBuf.Length, OutBuf, ref outBufSize));
            if (res != CRYPT_OK) return res;

            // Trims OutBuf when the second pass wrote fewer bytes than the first pass reported.
            if (OutBuf.Length != outBufSize)
                Array.Resize(ref OutBuf, outBufSize);

            return res;
        }

        /// <summary>
        /// Returns only the originator certificate of an enveloped container, using the same
        /// two-pass retrieval as the decrypt path.
        /// </summary>
        public static int CadesGetCryptCert(byte[] InBuf, out byte[] SenderCertBuf)
        {
            int res;
            int senderCertBufSize = 0;

            SenderCertBuf = null;

            // Get Sender cert buffer size
            res = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, null, ref senderCertBufSize);
            if (res != CRYPT_OK) return res;
            SenderCertBuf = new byte[senderCertBufSize];

            // Get Sender cert 
            res = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, SenderCertBuf, ref senderCertBufSize);
            if (res != CRYPT_OK) return res;
            if (SenderCertBuf.Length != senderCertBufSize)
                Array.Resize(ref SenderCertBuf, senderCertBufSize);

            return res;
        }

        #endregion

        #region 'P7S from CAdES-A'

        /// <summary>
        /// Copies the first signer's embedded content into origBuf and strips the content from the
        /// container. Then, for each signature index, it removes every other signature one at a
        /// time and appends the result to p7sBuf. When there are no signers, it returns CRYPT_OK
        /// with both outputs null.
        /// </summary>
        public static int P7SFromCades(byte[] inBuf, out byte[] origBuf, out List<byte[]> p7sBuf)
        {
            origBuf = null;
            p7sBuf = null;
            int res;

            UACADESInfo[] infos = null;

            int signCount = 0;
            res = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, null, ref signCount, null);
            if (res != CRYPT_OK) return res;

            // With no signers there is nothing to split, so both outputs stay null.
            if (signCount == 0) return res;

            int outBufSize;
            byte[] tmpBuf;

            unsafe
            {
                // The scratch buffer is the signer count times the input length. For example, 3
                // signers and a 2000-byte input give 6000 bytes.
                fixed (byte* ptr = new byte[signCount*inBuf.Length])
                {
                    var record = new UARecordP();
                    record.data = (IntPtr)ptr;
                    record.datalen = signCount * inBuf.Length;

                    infos = new UACADESInfo[signCount];
                    res = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, infos, ref signCount, record);
                    // Only the first signer's content is read, and only while the scratch buffer
                    // is pinned.
                    if (infos[0].content.datalen > 0)
                    {
                        origBuf = new byte[infos[0].content.datalen];
                        Marshal.Copy(infos[0].content.data, origBuf, 0, origBuf.Length);
                    }
                }
            }

            outBufSize = 0;
            // The content is removed before splitting, so each produced container carries only
            // signatures.
            res = UCLCTX_RemoveContent(inBuf, inBuf.Length, null, ref outBufSize);
            if (res != CRYPT_OK) return res;
            tmpBuf = new byte[outBufSize];
            res = UCLCTX_RemoveContent(inBuf, inBuf.Length, tmpBuf, ref outBufSize);
            if (res != CRYPT_OK) return res;
            if (tmpBuf.Length != outBufSize)
                Array.Resize(ref tmpBuf, outBufSize);


            // Отримуємо список підписувачів для кожного ЕЦП
            for (var i = 0; i < signCount; i++)
            {
                var thisP7S = tmpBuf;

                // Вилучаємо всі ЕЦП, крім даного
                for (var j = 0; j < signCount; j++)
                {
                    if (j != i)
                    {
                        // Дістаємо номер ЕЦП
                        int indIdx = j > i ? signCount - j : 0;

                        outBufSize = 0;
                        res = UCLCTX_RemoveSignature(thisP7S, thisP7S.Length, indIdx, 1,
                            null, ref outBufSize);
                        if (res != CRYPT_OK) return res;
                        tmpBuf = new byte[outBufSize];
                        res = UCLCTX_RemoveSignature(thisP7S, thisP7S.Length, indIdx, 1,
                            tmpBuf, ref outBufSize);
                        if (res != CRYPT_OK) return res;
                        if (tmpBuf.Length != outBufSize)
                            Array.Resize(ref tmpBuf, outBufSize);

                        // The next removal works on the container just shrunk, not on the starting
                        // one.
                        thisP7S = tmpBuf;
                    }
                }

                // The list is created on the first signature, so it is non-null whenever signCount
                // is positive and no removal failed.
                if (p7sBuf == null) p7sBuf = new List<byte[]>();

                p7sBuf.Add(thisP7S);
            }

            return res;
        }

        #endregion

        #region 'CAdES-T'

        /// <summary>
        /// Отримати штамп часу для даних
        /// </summary>
        public static int RequestTimestamp(long? userId, byte[] data, byte[] cert, out byte[] timestamp, out int WSAResponse,
            string host, int port, int timeout)
        {
            // Builds a TSP request over data in two passes. A null cert is sent with length 0. The
            // request goes out through cpIntf.CTX_RequestTimestampExt, which fills timestamp and
            // the socket-level WSAResponse code.
            int res;
            int reqSize = 0;
            byte[] request;
            timestamp = null;
            WSAResponse = 0;

            // Запит на отримання контейнера запиту штампа часу
            res = UCLCTX_CreateRequestTimestamp(data, data.Length, cert, cert == null ? 0 : cert.Length, null, ref reqSize);
            if (res != CRYPT_OK)
                return res;

            // The second pass writes into a buffer of the reported size, and the result is trimmed
            // before sending.
            request = new byte[reqSize];
            res = UCLCTX_CreateRequestTimestamp(data, data.Length, cert, cert == null ? 0 : cert.Length, request, ref reqSize);
            if (res != CRYPT_OK)
                return res;
            if (request.Length != reqSize)
                Array.Resize(ref request, reqSize);

            // Отримати TSP-відповідь
            res = cpIntf.CTX_RequestTimestampExt(request, out timestamp, out WSAResponse,
                userId == null ? host : MakeUrl(userId.Value, host), (ushort)port, timeout);

            return res;
        }

        /// <summary>
        /// Starts from the configured default TSP server. If the certificate's extension names a
        /// timestamping access URL, that URL overrides the default. GetTSHosts then gives candidate
        /// indices into _TSHosts, and each is tried with timeout 5 until one succeeds. The winning
        /// host is marked enabled and each failing one disabled. The result of GetTSPSERVERData is
        /// overwritten and not checked.
        /// </summary>
        public static int CadesGetContentTS(long userId, byte[] data, byte[] cert, out byte[] timestamp,
            out string hostUrlName, out string hostName, out int pWSAResp)
        {
            string host = string.Empty;
            hostUrlName = string.Empty;
            hostName = string.Empty;
            ushort port = 0;

            timestamp = null;
            pWSAResp = -1;

            int res = cpIntf.GetTSPSERVERData(NmrDefaultCryptLib, ref host, ref port); 

            UAExtCertInfo priorityCert = new UAExtCertInfo();
            // Если есть сертификат, попробовать получить адрес TSP-сервера из AuthorityInformationAccess
            if (cert != null)
            {
                res = _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, cert, cert.Length,
                    ref priorityCert);
                if (res == CRYPT_OK && !string.IsNullOrEmpty(priorityCert.accessTimeStamping))
                {

                    // Trailing slashes are removed first. A URL that then ends in "ua" gets
                    // "/services/tsp" appended. host becomes the host name plus path without a
                    // trailing slash. Port becomes 80 whenever the URI is on its scheme's default
                    // port, otherwise the explicit port.
                    string url = priorityCert.accessTimeStamping.TrimEnd('/');
                    if (url.EndsWith("ua"))
                        url = url + "/services/tsp";

                    // A malformed access URL makes new Uri throw, and nothing in this method
                    // catches it.
                    Uri uri = new Uri(url);
                    host = uri.Host + uri.AbsolutePath;
                    if (host.EndsWith("/"))
                        host = host.Substring(0, host.Length - 1);
                    hostUrlName = host;
                    hostName = uri.Host;
                    if (uri.IsDefaultPort)
                        port = 80;
                    else
                        port = (ushort)uri.Port;
                }
            }

            List<int> iTSHosts = GetTSHosts(host, port);
            // res starts at 25, so an empty candidate list returns 25 with timestamp null.
            res = 25;
            foreach (int i in iTSHosts)
            {
                var h = _TSHosts[i];
                res = RequestTimestamp(userId, data, cert, out timestamp, out pWSAResp, h.Host, h.Port, 5);
                if (res == CRYPT_OK)
                {
                    // Marks the host as working and stops. timestamp and pWSAResp hold this host's
                    // results.
                    EnableTSHost(i, true);
                    break;
                }

                EnableTSHost(i, false);

                // Logs only connection errors for which a socket code was reported. pWSAResp
                // starts at -1, so a value above -1 means RequestTimestamp set it.
                if (IsTSPConnectError(res) && pWSAResp > -1)
                {
                    var status = (CryptErrors) res;
                    Logger.LogError($"{status.ToString()}={res} Помилка з'єднання з TSP сервером {h.Host}. WSAError = {pWSAResp.ToString()}");
                }
            }

            return res;
        }

        /// <summary>
        /// Додати штамп часу підписувачам
        /// </summary>
        public static int CadesAddSignsTS(long userId, byte[] signedData, string orgEdrpou, out byte[] outData)
        {
            // Overload that uses a 10-second timestamp timeout.
            return CadesAddSignsTS(userId, signedData, orgEdrpou, 10, out outData);
        }

        /// <summary>
        /// Додати штамп часу підписувачам
        /// </summary>
        public static int CadesAddSignsTS(long userId, byte[] signedData, string orgEdrpou, int timeout, out byte[] outData)
        {
            // Timestamps only the signers of orgEdrpou. These are signers that have a certificate
            // but no signature timestamp, and whose EDRPOU, or DRFO when EDRPOU is empty, equals
            // orgEdrpou. Each timestamp covers that signer's signature value and is embedded into
            // the container built so far, so outData accumulates every addition. Any failure
            // returns at once and discards the additions.
            int res;
            var infoWrap = new UACADESInfoWrapper();
            int count;
            string tspHost = string.Empty;
            ushort tspPort = 0;
            outData = null;

            // Get all signs buffer size
            count = 0;
            res = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref count, null);
            if (res != CRYPT_OK) return res;

            // 0 - рахується без підписантів
            if (count == 0)
            {
                // A container without signers is returned unchanged.
                outData = signedData;
                return res;
            }

            infoWrap.comBuf = new UARecordP();
            // This unmanaged scratch block is freed in finally, so the early error returns below
            // release it too.
            infoWrap.comBuf.data = Marshal.AllocHGlobal(count * signedData.Length);
            infoWrap.comBuf.datalen = count * signedData.Length;

            try
            {
                infoWrap.infos = new UACADESInfo[count];
                res = UCLCTX_GetContainerInfos(signedData, signedData.Length, infoWrap.infos, ref count, infoWrap.comBuf);
                if (res != CRYPT_OK) return res;

                // outData starts as the input. Each successful timestamp replaces it with a larger
                // container.
                outData = signedData;
                // The default TSP server is read once. A signer certificate with its own access
                // URL overwrites tspHost and tspPort, and those values stay for later signers.
                cpIntf.GetTSPSERVERData(NmrDefaultCryptLib, ref tspHost, ref tspPort);
                for (int i = 0; i < infoWrap.infos.Length; i++)
                {
                    var info = infoWrap.infos[i];

                
                    // Signers that already have a signature timestamp, or no certificate, are
                    // skipped.
                    if (info.signerCert.datalen != 0 && info.signatureTS.datalen == 0)
                    {
                        byte[] signerCert = new byte[info.signerCert.datalen];
                        Marshal.Copy(info.signerCert.data, signerCert, 0, info.signerCert.datalen);

                        UACertInfo certInfo;
                        res = UCL_Cert_GetStructB(signerCert, out certInfo);
                        if (res != CRYPT_OK) return res;

                        // Signers belonging to another organisation or person are skipped without
                        // error.
                        if ((string.IsNullOrEmpty(certInfo.EDRPOU) ? certInfo.DRFO : certInfo.EDRPOU) != orgEdrpou)
                            continue;                                       

                        if (signerCert != null)
                        {
                            UAExtCertInfo priorityCert = new UAExtCertInfo();
                            if (_UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, signerCert, signerCert.Length,
                                    ref priorityCert) == CRYPT_OK && !string.IsNullOrEmpty(priorityCert.accessTimeStamping))
                            { 
                                string url = priorityCert.accessTimeStamping.TrimEnd('/');
                                if (url.EndsWith("ua"))
                                    url = url + "/services/tsp";


                                Uri uri = new Uri(url);
                                tspHost = uri.Host + uri.AbsolutePath;
                                if (tspHost.EndsWith("/"))
                                    tspHost = tspHost.Substring(0, tspHost.Length - 1);
                                if (uri.IsDefaultPort)
                                    tspPort = 80;
                                else
                                    tspPort = (ushort)uri.Port;
                            }
                        }

                        // A matching signer with no signature value ends the method with 1.
                        if (info.signature.data == IntPtr.Zero || info.signature.datalen == 0)
                            return 1;

                        byte[] signData = new byte[info.signature.datalen];
                        Marshal.Copy(info.signature.data, signData, 0, signData.Length);

                        int g_tspConnCode;
                        byte[] tsData;
                        // The timestamp is requested over the raw signature bytes, not over the
                        // signed content.
                        res = RequestTimestamp(userId, signData, signerCert, out tsData, out g_tspConnCode, tspHost, tspPort, timeout);
                        if (res != CRYPT_OK)
                            return res;

                        int bufSize = 0;

                        // The input is outData, the container with earlier timestamps, and i
                        // selects the signer within it.
                        res = UCLCTX_AddTimestampExt(outData, outData.Length, i, tsData, tsData.Length, null, ref bufSize);
                        if (res != CRYPT_OK) return res;

                        // signedData is reused as the output buffer. The caller's original array
                        // is not written to.
                        signedData = new byte[bufSize];
                        res = UCLCTX_AddTimestampExt(outData, outData.Length, i, tsData, tsData.Length, signedData,
                            ref bufSize);
                        if (res != CRYPT_OK) return res;

                        if (signedData.Length != bufSize)
                            Array.Resize(ref signedData, bufSize);

                        outData = signedData;
                    }                
                }
            }
            finally
            {
                // Runs on every exit, including the early returns inside the loop.
                if (infoWrap.comBuf.data != IntPtr.Zero)
                    Marshal.FreeHGlobal(infoWrap.comBuf.data);
            }

            return res;
        }

        #endregion

        #region 'Info'

        /// <summary>
        /// Отримати сертифікати підписувачів AdES-CAdES
        /// </summary>
        public static int CadesGetSignersCert(byte[] signedData, out List<byte[]> certs)
        {
            // Returns one entry per signer in container order, with null for a signer that has no
            // certificate. certs stays null when there are no signers.
            certs = null;
            int res;
            UACADESInfoWrapper infoWrap;

            infoWrap = new UACADESInfoWrapper();

            // Get all signs buffer size
            int count = 0;
            res = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref count, null);
            if (res != CRYPT_OK) return res;

            // 0 - рахується без підписантів
            if (count == 0) return res;

            infoWrap.comBuf = new UARecordP();
            infoWrap.comBuf.data = Marshal.AllocHGlobal(count * signedData.Length);
            infoWrap.comBuf.datalen = count * signedData.Length;

            try
            {
                infoWrap.infos = new UACADESInfo[count];
                res = UCLCTX_GetContainerInfos(signedData, signedData.Length, infoWrap.infos, ref count, infoWrap.comBuf);
                if (res != CRYPT_OK) return res;

                for (int i = 0; i < infoWrap.infos.Length; i++)
                {
                    var info = infoWrap.infos[i];

                    // The list is created on the first signer, so a non-empty container always
                    // yields a list whose length equals the signer count.
                    if (certs == null) certs = new List<byte[]>();

                    if (info.signerCert.datalen != 0)
                    {

                        byte[] signerCert = new byte[info.signerCert.datalen];
                        Marshal.Copy(info.signerCert.data, signerCert, 0, info.signerCert.datalen);

                        certs.Add(signerCert);
                    }
                    else
                    {
                        certs.Add(null);
                    }

                }
            }
            finally
            {
                if (infoWrap.comBuf.data != IntPtr.Zero)
                    Marshal.FreeHGlobal(infoWrap.comBuf.data);
            }

            return res;
        }

        /// <summary>
        /// Отримати інформацію про CAdES
        /// ЕЦП - це CAdES структури
        /// </summary>
        public static int CadesGetInfo(byte[] signedData, out UACADESInfoWrapper info)
        {
            // Fills info.infos with records that point into info.comBuf, a block allocated with
            // Marshal.AllocHGlobal. The method does not free that block. It must stay allocated
            // while the infos are read and then be released with Marshal.FreeHGlobal. info.comBuf
            // stays unset when there are no signers.
            info = new UACADESInfoWrapper();

            int res;

            int count = 0;
            res = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref count, null);
            if (res != CRYPT_OK) return res;

            // 0 - рахується без підписантів
            if (count == 0) return res;

            info.comBuf = new UARecordP();
            info.comBuf.data = Marshal.AllocHGlobal(count*signedData.Length);
            info.comBuf.datalen = count*signedData.Length;

            info.infos = new UACADESInfo[count];
            // The result of the second pass is returned as is, so on failure info.comBuf is still
            // allocated.
            res = UCLCTX_GetContainerInfos(signedData, signedData.Length, info.infos, ref count, info.comBuf);

            return res;
        }

        #endregion

        #region 'CAdES-C'

        /// <summary>
        /// Добавить квитанцию OCSP ответа подписанту
        /// </summary>
        public static int CadesAddOCSP(byte[] signedData, int signIndex, byte[] ocspResponse, out byte[] outData)
        {
            // Attaches one OCSP response to the signer at signIndex through
            // UCLCTX_SetCompleteInfo, in two passes, and returns the enlarged container.
            int res;

            var complInfo = new UACADESCompleteCertInfo[1]; // "пакет" дополнительных данных для подписантов

            int bufSize = 0;

            complInfo[0] = new UACADESCompleteCertInfo();

            // Дополнительно присоединяемые данные по подписантам
            complInfo[0].crls = new UARecord[10];
            // Both arrays have ten slots, but only ocsps[0] is set. The other slots keep zero
            // pointers and lengths.
            complInfo[0].ocsps = new UARecord[10];

            unsafe
            {
                // The response is pinned so the raw pointer in ocsps[0] stays valid for both
                // native calls, which therefore run inside this block.
                fixed (byte* ptr = ocspResponse)
                {
                    complInfo[0].ocsps[0].data = (IntPtr) ptr;
                    complInfo[0].ocsps[0].datalen = ocspResponse.Length;

                    res = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, complInfo, 1, null,
                        ref bufSize);
                    // Failure of the size pass is checked against 0 and leaves outData null.
                    if (res != 0)
                    {
                        outData = null;
                        return res;
                    }

                    outData = new byte[bufSize];
                    res = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, complInfo, 1, outData,
                        ref bufSize);
                }
            } 

            // Failure of the second pass returns the error with outData holding the unfilled
            // buffer.
            if (res != CRYPT_OK) return res;

            if (outData.Length != bufSize)
                Array.Resize(ref outData, bufSize);

            return res;
        }

        #endregion

        #endregion

        #region 'PKI'

        #region 'CMP'

        /// <summary>
        /// Отримати сертифікат з CMP
        /// </summary>
        public static int RequestCMP(long userId, string keyId, string cmpHost, int cmpPort, out byte[] cert)
        {
            // Requests certificates for keyId from the CMP server at MakeUrl(userId, cmpHost) with
            // timeout 10. Only the first returned certificate is copied out, and cert stays null
            // on failure.
            int res;

            int certCount = 1;
            UARecord[] actualCerts;

            cert = null;
            actualCerts = new UARecord[certCount];
            for (int i = 0; i < certCount; i++)
            {
                // Each record is preallocated with 10240 bytes for the native call to fill. After
                // the call, datalen gives the number of bytes copied out.
                actualCerts[i].datalen = 10240;
                actualCerts[i].data = Marshal.AllocHGlobal(actualCerts[i].datalen);
            }

            res = UCLCTX_RequestCMP(keyId, null, 0, actualCerts, ref certCount, out int revRes, MakeUrl(userId, cmpHost), cmpPort, 10);
            if (res == CRYPT_OK && certCount > 0)
            {
                cert = new byte[actualCerts[0].datalen];
                Marshal.Copy(actualCerts[0].data, cert, 0, cert.Length);
            }

            // The preallocated blocks are freed whatever the result.
            for (int i = 0; i < actualCerts.Length; i++)
                Marshal.FreeHGlobal(actualCerts[i].data);

            return res;
        }

        #endregion

        #region 'PB Files'

        /// <summary>
        /// Reads certificates from a PB container in three passes: first the count, then the record
        /// lengths, then the data into blocks allocated per record. onlyUserCerts is sent as 1 or
        /// 0. Entries whose length is 0 stay null in certs.
        /// </summary>
        public static int GetCertsFromPBContainer(byte[] pbKey, out byte[][] certs, bool onlyUserCerts)
        {
            certs = null;
            int res;
            UARecord[] certsRec = null;

            int count = 0;
            res = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, null, ref count,
                onlyUserCerts ? 1 : 0);
            if (res != CRYPT_OK) return res;

            if (count == 0) return res;

            certsRec = new UARecord[count];
            res = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, certsRec, ref count,
                onlyUserCerts ? 1 : 0);
            if (res != CRYPT_OK) return res;

            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Only records with a non-zero length get a block. The finally loop frees
                    // exactly those.
                    if (certsRec[i].datalen != 0)
                        certsRec[i].data = Marshal.AllocHGlobal(certsRec[i].datalen);
                }

                res = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, certsRec, ref count,
                    onlyUserCerts ? 1 : 0);
                if (res != CRYPT_OK) return res;

                // certs is sized by the count from the last pass.
                certs = new byte[count][];

                for (int i = 0; i < count; i++)
                {
                    if (certsRec[i].datalen != 0)
                    {
                        certs[i] = new byte[certsRec[i].datalen];
                        Marshal.Copy(certsRec[i].data, certs[i], 0, certsRec[i].datalen);
                    }
                }
            }
            finally
            {
                // Frees every block allocated above, even when the data pass fails.
                for (int i = 0; i < count; i++)
                {
                    if (certsRec[i].datalen != 0 && certsRec[i].data != IntPtr.Zero)
                        Marshal.FreeHGlobal(certsRec[i].data);
                }
            }

            return res;
        }

        public static int GetKeysFromPBContainer(byte[] jksData, string password, out byte[][] certs, out byte[][] keys)
        {
            certs = null;
            keys = null;
            int res;
            byte[][] unCerts;
            // User certificates are read first. A failure here only leaves certs null and does not
            // stop key extraction.
            res = GetCertsFromPBContainer(jksData, out unCerts, true);
            if (res != CRYPT_OK)
            {
                unCerts = null;
            }
            else if (unCerts != null && unCerts.Length != 0)
            {
                // The user certificates are copied into a new outer array. The inner byte arrays
                // are shared.
                certs = new byte[unCerts.Length][];
                for (int i = 0; i < unCerts.Length; i++)
                {
                    certs[i] = unCerts[i];
                }
            }

            int count = 0;
            int authType = 0;
            // Keys are read in the same three passes as certificates: count, record lengths, then
            // data. The returned code reflects key extraction only.
            res = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, null, ref count,
                IntPtr.Zero, ref authType);
            if (res != CRYPT_OK) return res;

            if (count == 0) return res;

            UARecord[] keysRec = new UARecord[count];
            for (int i = 0; i < count; i++)
                keysRec[i] = new UARecord();

            // countCert records how many records the data pass may allocate, so the finally loop
            // frees them even if a later pass changes count.
            int countCert = count;
            authType = 0;
            res = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, keysRec, ref count,
                IntPtr.Zero, ref authType);
            if (res != CRYPT_OK) return res;

            if (count == 0) return res;

            try
            {
                for (int i = 0; i < count; i++)
                {
                    if (keysRec[i].datalen != 0)
                        keysRec[i].data = Marshal.AllocHGlobal(keysRec[i].datalen);
                }

                countCert = count;
                authType = 0;
                res = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, keysRec, ref count,
                    IntPtr.Zero, ref authType);
                if (res != CRYPT_OK) return res;

                if (count == 0) return res;




                // A record with length 0 gives a null key at that index.
                keys = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    if (keysRec[i].datalen != 0)
                    {
                        keys[i] = new byte[keysRec[i].datalen];
                        Marshal.Copy(keysRec[i].data, keys[i], 0, keysRec[i].datalen);
                    }
                    else keys[i] = null;
                }

            }
            finally
            {
                // Every record that received a block is freed, whether the method returns early or
                // completes.
                for (int i = 0; i < countCert; i++)
                {
                    if (keysRec[i].data != IntPtr.Zero)
                        Marshal.FreeHGlobal(keysRec[i].data);
                }
            }

            return res;
        }
        #endregion

        #endregion

        #region 'Dongles'

        /// <summary>
        /// Reference-counted start. Only the call that raises the count to 1 initialises the native
        /// token layer and the remote token service. Every other call returns 0 with errProviderNum
        /// 0.
        /// </summary>
        public static int Dongles_Init(out int errProviderNum)
        {
            lock (_locker)
            {
                _UniCryptTokenInits++;
                // The lock covers only the counter. The native initialisation below runs outside
                // it.
                if (_UniCryptTokenInits != 1)
                {
                    errProviderNum = 0;
                    return 0;
                }
            }

            LogTrace((string)null, "Dongles_Init");
            var res = UCLDongles_Init(out errProviderNum);

            // The remote side is initialised too when srvTokens lives in another application
            // domain. Its result is ignored.
            if (RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                srvTokens.Dongles_Init(out var _);
            }

            return res;
        }

        /// <summary>
        /// Counterpart of Dongles_Init. Only the call that brings the count to 0 shuts down the
        /// remote service and the native layer. Any exception is swallowed and reported as 0.
        /// </summary>
        public static int Dongles_Term()
        {
            try
            {
                lock (_locker)
                {
                    _UniCryptTokenInits--;
                    if (_UniCryptTokenInits != 0)
                        return 0;
                }

                LogTrace((string)null, "Dongles_Term");
                if (RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                    srvTokens.Dongles_Term();

                // When no native terminate function is loaded, the result is 0.
                return UCLDongles_Term?.Invoke() ?? 0;
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Lists local tokens in two passes, then appends remote tokens that are not already
        /// present. A remote token counts as present when both manufacturer ID and serial number
        /// match a local one. The returned code is the local result, even when remote tokens were
        /// merged.
        /// </summary>
        public static int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
        {
            int res;
            int count = 0;

            // A missing native function throws rather than returning an error code.
            if (UCLDongles_EnumTokens == null)
                throw new ApplicationException("UCLDongles_EnumTokens null pointer!");
            LogTrace((string)null, "Dongles_EnumTokens");
            res = LogIfError(TranslateError(UCLDongles_EnumTokens(null, ref count)), "Dongles_EnumTokens");
            if (res != CRYPT_OK)
            {
                tokens = null;
                return res;
            }

            if (count != 0)
            {
                tokens = new UADonglesTokenInfo[count];
                res = LogIfError(TranslateError(UCLDongles_EnumTokens(tokens, ref count)), "Dongles_EnumTokens");
                // A failed or empty second pass leaves tokens null. A shorter result trims the
                // array.
                if (res != CRYPT_OK || count == 0)
                {
                    tokens = null;
                }
                else if (count != tokens.Length)
                    Array.Resize(ref tokens, count);
            }
            else
                tokens = null;
            // Remote tokens are merged only when the remote enumeration returns 0 with a non-null
            // array.
            if (RemotingServices.IsObjectOutOfAppDomain(srvTokens) && 
                srvTokens.Dongles_EnumTokens(out var remoteTokens) == 0 && remoteTokens != null)
            {
                var newTokens = new List<UADonglesTokenInfo>();
                // With no local tokens, the remote array is used as is, without the duplicate
                // check.
                if (tokens == null)
                    tokens = remoteTokens;
                else
                {
                    foreach (UADonglesTokenInfo remoteToken in remoteTokens)
                    {
                        bool exists = false;
                        foreach (UADonglesTokenInfo localToken in tokens)
                            if (string.Compare(remoteToken.TokenManufacturerID, localToken.TokenManufacturerID) == 0 &&
                                string.Compare(remoteToken.TokenSerialNumber, localToken.TokenSerialNumber) == 0)
                            {
                                exists = true;
                                break;
                            }
                        if (!exists)
                            newTokens.Add(remoteToken);
                    }
                    if (newTokens.Count > 0)
                    {
                        // Grows tokens by the number of new remote entries and copies them into
                        // the tail. Local tokens keep their positions at the front.
                        Array.Resize(ref tokens, newTokens.Count + (tokens == null ? 0 : tokens.Length));
                        Array.Copy(newTokens.ToArray(), 0, tokens, tokens.Length - newTokens.Count, newTokens.Count);
                    }
                }
            }
            return res;
        }

        public static int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo)
        {
            tokenInfo = new UADonglesTokenInfo();

            LogTrace((string)null, "Dongles_GetTokenInfo");
            // Remote-slot tokens are queried through srvTokens, and their result is returned
            // without translation or logging.
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                return srvTokens.Dongles_GetTokenInfo(id, out tokenInfo);
            // A local query is translated and logged on error, with the token identity supplied
            // lazily for the log line.
            return LogIfError(
                TranslateError(UCLDongles_GetTokenInfo(id.ProviderName, id.SlotId, ref tokenInfo)),
                () => id.ToString(),
                "Dongles_GetTokenInfo");
        }

        public static DongleType Dongles_GetType(UADonglesTokenInfo tokenInfo)
        {
            return Dongles_GetType(tokenInfo.ProviderName);
        }
        public static DongleType Dongles_GetType(UADongleId id)
        {
            return Dongles_GetType(id.ProviderName);
        }
        /// <summary>
        /// Maps a provider name to a DongleType, ignoring case through ToUpper. A null or
        /// unrecognised name gives Unknown.
        /// </summary>
        public static DongleType Dongles_GetType(string providerName)
        {
            switch (providerName?.ToUpper())
            {
                case ("AVTOR01"):
                    return DongleType.Avtor;

                case ("IIT01"):
                    return DongleType.Almaz;

                case ("IIT02"):
                    return DongleType.Crystal;

                case ("AVEST01"):
                    return DongleType.Avest;
                case ("EFIT01"):
                    return DongleType.Efit;
                case ("GR05"):
                    return DongleType.Gryada301;
                default:
                    return DongleType.Unknown;
            }
        }

        /// <summary>
        /// Overload that passes false as the second argument.
        /// </summary>
        public static int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys)
        {
            return Dongles_EnumTokenKeys(id, false, out keys);
        }

        #endregion
    }
}
