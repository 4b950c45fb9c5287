/*
 * Wraps native signing-library calls for verifying, timestamping and inspecting signed and
 * encrypted buffers, certificates, OCSP and CRL data, and for generating key pairs with
 * certificate requests. Most native calls follow the same pattern: call once with a null output to
 * learn the size, allocate, call again, then trim the array to the length reported back. Results
 * travel as integer codes where 0 means success, with parsed structures returned through out
 * parameters. Buffer type detection is used by the timestamp and decrypt paths to choose how a
 * buffer is parsed. The shared DontTrace flag stops error tracing from re-entering itself, because
 * tracing parses certificates through methods that trace in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Infrastructure;
using System.Security.Cryptography;
using System.Diagnostics;
using VELVARIA.Core.DataAccess.Cript;
using VELVARIA.Core.Services;
using VELVARIA.Core;
using System.Security;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        /// <summary>
        /// Sends the signed buffer and the signer certificate to the native timestamp call, using
        /// the certificate's timestamping access address plus proxy settings, port 80 and a timeout
        /// argument of 5. The output buffer is sized as the input plus 10 KB, and the native call
        /// reports the used length back in outsize.
        /// </summary>
        public static int AddTimestampToSignedData(byte[] signedData, CertKeyPair cert, out byte[] outData)
        {
            outData = signedData;
            int retu = -1;
            string proxy_settings = GetProxySettings();
            int outsize = signedData.Length + 10 * 1024;
            outData = new byte[outsize];
            string tmp;
            int i;
            string tsa;
            UAExtCertInfo cinfo = cert.CertInfo;

            // Normalises the timestamping address to lower case and drops one trailing slash, but
            // only when it is longer than two characters; a missing address becomes an empty
            // string.
            tmp = cinfo.accessTimeStamping?.ToLower() ?? string.Empty;
            i = tmp.Length;
            if (i > 2)
            {
                if (tmp[i - 1] == '/')
                {
                    tmp = tmp.Substring(0, i - 1);
                }
            }
            tsa = tmp;

            UATSInfo tsInfo = new UATSInfo();
            retu = UCLCTX_AddTimestamp(signedData, signedData.Length,
                0,
                cert.Cert, cert.Cert.Length,
                outData, ref outsize,
                ref tsInfo,
                out int wsaResp,
                tsa + proxy_settings, 80, 5);
            // When the native call fails, the caller gets the unstamped input back together with
            // CRYPT_OK.
            if(retu != (int)CryptErrors.CRYPT_OK)
            {
                outData = signedData;
                return (int)CryptErrors.CRYPT_OK;
            }
            // Trims the oversized output down to the length the library actually wrote.
            if (outData.Length != outsize)
                Array.Resize(ref outData, outsize);

            return 0;
        }
        /// <summary>
        /// Checks a signed buffer in two stages: first the per-signature verification codes, then
        /// the container details, from which the embedded signed content is copied out. Returns the
        /// first non-zero native code, or the first CryptErrors value mapped from a verification
        /// result; content stays null when no container carries content.
        /// </summary>
        public static int VerifySign(byte[] data, out byte[] content)
        {
            content = null;
            // first call, gets some verification results
            //     retu - 0 if ok
            var len = 10;
            var vrs = new int[len];
            var retu = UCLCTX_Verify(data, data.Length, vrs, ref len);
            if (retu != 0) { return retu; }
            //check the results for simple verification
            for (int i = 0; i < len; i++)
            {
                if(VrToCryptError(vrs[i]) != CryptErrors.CRYPT_OK)
                {
                    return (int)VrToCryptError(vrs[i]);
                }
            }
            // second call, gets a certificate and timestamps
            //  again, the results should be 0 - passed or 1 - failed
            var cinforecord = new UARecordP();
            // The scratch record for container info is sized at twice the input length and pinned
            // for as long as the native calls may write into it.
            cinforecord.datalen = data.Length * 2;
            unsafe
            {
                fixed (byte* m_cinfobuffer = new byte[cinforecord.datalen])
                {
                    cinforecord.data = (IntPtr)m_cinfobuffer;
                    // Called first with a null array so that len receives the container count,
                    // then again with an array of that size.
                    retu = UCLCTX_GetContainerInfos(data, data.Length, null, ref len, cinforecord);
                    if (retu != 0) { return retu; }
                    var containers = new UACADESInfo[len];
                    retu = UCLCTX_GetContainerInfos(data, data.Length, containers, ref len, cinforecord);
                    if (retu != 0) { return retu; }

                    // Only the first container that has both a non-null pointer and a non-zero
                    // length supplies the content; the bytes are copied into managed memory while
                    // the scratch buffer is still pinned.
                    for (int i = 0; i < len; i++)
                    {
                        var container = containers[i];
                        if (container.content.data != IntPtr.Zero && container.content.datalen != 0)
                        {
                            var DataResult = container.content.data.ToInt64();
                            content = new byte[container.content.datalen];
                            Marshal.Copy(container.content.data, content, 0, content.Length);
                            break;
                        }
                    }
                }
            }
            return 0;
        }

        public static int HasFail(int vr) => UACADESConst.HasFail(vr);

        public static int HasError(int vr) => UACADESConst.HasError(vr);

        /// <summary>
        /// Maps one verification result word to a single CryptErrors value. Order matters: error
        /// bits are tested before fail bits, and within each group the content signature bit comes
        /// before the timestamp bits. A content signature problem gives CRYPT_BAD_SIGN, and any
        /// timestamp-related bit, including the literal masks, gives USC_TS_DIFHASH. Example: a
        /// word with no error or fail bits and the content-signature-OK bit set yields CRYPT_OK;
        /// the same word with that OK bit cleared yields CRYPT_BAD_SIGN.
        /// </summary>
        public static CryptErrors VrToCryptError(int vr)
        {
            var errorTest = HasError(vr);
            if (errorTest != 0)
            {
                if ((errorTest & UACADESConst.vrContentSignatureError) != 0)
                {
                    return CryptErrors.CRYPT_BAD_SIGN;
                }
                if ((errorTest & UACADESConst.vrContentTSError) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((errorTest & UACADESConst.vrSignatureTSError) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((errorTest & 0x00008000) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
            }
            var failTest = HasFail(vr);
            if (failTest != 0)
            {
                if ((failTest & UACADESConst.vrContentSignatureFail) != 0)
                {
                    return CryptErrors.CRYPT_BAD_SIGN;
                }
                if ((failTest & UACADESConst.vrContentTSFail) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((failTest & UACADESConst.vrSignatureTSFail) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((failTest & 0x00004000) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
            }
            // Even with no error or fail bits, a result still counts as a bad signature unless the
            // content signature is positively marked OK.
            if ((vr & UACADESConst.vrContentSignatureOk) == 0)
            {
                return CryptErrors.CRYPT_BAD_SIGN;
            }
            return CryptErrors.CRYPT_OK;
        }


        /// <summary>
        ///  Функция верификации сертификата
        /// </summary>
        /// <param name="CertBuf"> Массив байт  - сертификат , который проверяем. </param>
        public static int CertVerify(byte[] CertBuf, out bool crtROOTfound)
        {
            // When no root certificate is found for the user serial number, the method returns 0
            // with crtROOTfound false and no chain check is done, so callers have to look at the
            // flag as well as the code.
            crtROOTfound = false;
            int retu = 0;
            byte[] rootcert = null;
            UAExtCertInfo cinfo = new UAExtCertInfo();
            retu = UCL_Cert_GetExtStructB(CertBuf, out cinfo);
            if (retu != 0) { return retu; }
            rootcert = Cert.GetCertRoot(cinfo.iUserSerialNumber);
            if (rootcert != null && rootcert.Length > 0)
            {
                crtROOTfound = true;
                retu = _UCLD.UCLD_Cert_Verify(_UniLib, _NmrDefaultCryptLib, CertBuf, CertBuf.Length, rootcert, rootcert.Length);
            }
            return retu;
        }

        /// <summary>
        /// Получает сущность UACertInfo , которая содержит информацию о сертификате.
        /// </summary>
        public static int UCL_Cert_GetStructB(byte[] CertBuf, out UACertInfo cert_info)
        {
            cert_info = new UACertInfo();
            // Parses with library number 0 first and retries with the default crypto library only
            // if that attempt fails.
            int retu = _UCLD.UCLD_Cert_GetStructB(_UniLib, 0, CertBuf, CertBuf == null ? 0 : CertBuf.Length, ref cert_info);
            if (retu != 0)
                retu = _UCLD.UCLD_Cert_GetStructB(_UniLib, NmrDefaultCryptLib, CertBuf, CertBuf == null ? 0 : CertBuf.Length, ref cert_info);
            if (retu == 0)
            {
                // Type 6 is reported as 7 by this method, whereas the extended variant below turns
                // 6 into 0.
                if (cert_info.Type == 6)
                    cert_info.Type = 7;
                // DRFO and EDRPOU each fill in for the other when empty, so both hold the same
                // value when only one was present. Both then go through ConvertLatinPassport.
                if (string.IsNullOrEmpty(cert_info.DRFO))
                    cert_info.DRFO = cert_info.EDRPOU;
                if (string.IsNullOrEmpty(cert_info.EDRPOU))
                    cert_info.EDRPOU = cert_info.DRFO;
                cert_info.DRFO = VELVARIA.Core.Utils.TextUtil.ConvertLatinPassport(cert_info.DRFO);
                cert_info.EDRPOU = VELVARIA.Core.Utils.TextUtil.ConvertLatinPassport(cert_info.EDRPOU);
            }
            else
            {
                // On failure the caller gets a freshly constructed structure rather than whatever
                // the native call partly filled.
                cert_info = new UACertInfo();
            }
            // This is called on every return; it does nothing for code 0. It can run the
            // certificate parse again for its log text, and DontTrace keeps that from recursing.
            TraceErrorMessage(retu, CertBuf, NmrDefaultCryptLib);
            return retu;
        }

        /// <summary>
        /// Получает сущность UAExtCertInfo, которая содержит расширенную информацию о сертификате.
        /// </summary>
        public static int UCL_Cert_GetExtStructB(byte[] CertBuf, out UAExtCertInfo cert_info)
        {
            cert_info = new UAExtCertInfo();
            // Uses only the default crypto library, with no fallback, and CertBuf must not be null
            // because its Length is read here.
            int retu = _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, CertBuf, CertBuf.Length, ref cert_info);
            if (retu == 0)
            {
                if (string.IsNullOrEmpty(cert_info.DRFO))
                    cert_info.DRFO = cert_info.EDRPOU;
                if (string.IsNullOrEmpty(cert_info.EDRPOU))
                    cert_info.EDRPOU = cert_info.DRFO;
                cert_info.DRFO = VELVARIA.Core.Utils.TextUtil.ConvertLatinPassport(cert_info.DRFO);
                cert_info.EDRPOU = VELVARIA.Core.Utils.TextUtil.ConvertLatinPassport(cert_info.EDRPOU);
            }
            else
            {
                cert_info = new UAExtCertInfo();
            }
            // The Type remap runs on both the success and the failure branch.
            if (cert_info.Type == 6)
                cert_info.Type = 0;
            return retu;
        }
        /// <summary>
        /// Call OCSP_Get with default timeout = 10 sec.
        /// </summary>
        public static int OCSP_Get(long userId, byte[] chkcertbuf, out OcspCertInfo info, out byte[] ocspResponse, out int WSAResponse)
        {
            // Delegates with a fixed 10-second timeout.
            return OCSP_Get(userId, chkcertbuf, 10, out info, out ocspResponse, out WSAResponse);
        }

        /// <summary>
        /// Функция проверки OCSP параметра сертификата.
        /// </summary>
        /// <param name="timeout">Таймаут в секундах</param>
        public static int OCSP_Get(long userId, byte[] chkcertbuf, int timeout, out OcspCertInfo info, out byte[] ocspResponse, out int WSAResponse)
        {
            WSAResponse = -1;
            info = new OcspCertInfo();
            ocspResponse = null;
            CtxUaOcspBasicResponseInfo basicResponseInfo;
            CtxUaOcspCertInfo chkcertInfo;
            int retu;
            // The certificate's OCSP access address decides where the request goes; a certificate
            // without one is reported as Unknown with code 0 and no network request.
            retu = UCL_Cert_GetExtStructB(chkcertbuf, out UAExtCertInfo cinfo);
            if (retu != 0) { return retu; }
            if (string.IsNullOrEmpty(cinfo.accessOCSP))
            {
                info.Status = OcspCertStatus.Unknown;
                return 0;
            }
            Uri ocspUri = new Uri(cinfo.accessOCSP);
            // The host string is the URI host plus its absolute path with one trailing slash
            // removed, so host h with path /p/ becomes h/p.
            string host = ocspUri.Host + ocspUri.AbsolutePath;
            if (host.EndsWith("/"))
                host = host.Substring(0, host.Length - 1);
            int port;
            // A URI on its scheme's default port is always queried on port 80; only an explicit
            // port is kept.
            if (ocspUri.IsDefaultPort)
            {
                port = 80;
            }
            else
            {
                port = ocspUri.Port;
            }
            // Certificates whose issuer ID starts with the fixed prefix shown are sent to a fixed
            // OCSP address on port 80, unless the host already starts with the other fixed prefix.
            if (/*isUKRKEY*/
                !string.IsNullOrEmpty(cinfo.issuerID) && cinfo.issuerID.StartsWith("UA-36865753") && !host.StartsWith("ukrkey"))
            {
                host = "uakey.com.ua/services/ocsp";
                port = 80;
            }
            // HostName and HostUrl record the values before MakeUrl turns the host into the final
            // request target.
            info.HostName = ocspUri.Host;
            info.HostUrl = host;
            host = MakeUrl(userId, host);

            retu = cpIntf.CTX_RequestOCSP(chkcertbuf, out ocspResponse, out basicResponseInfo, out chkcertInfo, out WSAResponse, host, port, timeout);
            if (retu == 0)
            {
                // The native status is cast straight to OcspCertStatus, then corrected: a
                // revocation date beyond the threshold forces Revoked even if the status said Ok.
                info.Status = (OcspCertStatus)chkcertInfo.CertStatus;
                if (chkcertInfo.RevocationDate > new DateTime(1970, 1, 2) &&
                    info.Status == OcspCertStatus.Ok)
                {
                    //Завжди треба перевіряти RevocationDate 
                    //Status буває не встановлений через реалізацію шару OCSP
                    info.Status = OcspCertStatus.Revoked;
                }
                // Dates in or before the threshold year are treated as unset and stored as null.
                info.RevokationDate = (chkcertInfo.RevocationDate.Year > 1970) ? chkcertInfo.RevocationDate : (DateTime?)null;

                info.CrlReason = chkcertInfo.CrlReason;
            }
            return retu;
        }

        /// <summary>
        /// Sends an OCSP request straight to the caller-supplied host and port, skipping
        /// certificate parsing and URL building, and reads the response the same way OCSP_Get does,
        /// including the revocation-date override.
        /// </summary>
        public static int OCSP_CheckUnsigned(int nmr, byte[] chkcertbuf, string host, ushort port, uint timeout
            , out OcspCertInfo info)
        {
            int retu;

            // The request uses a fixed 10-second timeout.
            retu = cpIntf.CTX_RequestOCSP(chkcertbuf, out byte[] ocspResponse, out CtxUaOcspBasicResponseInfo basicResponseInfo, out CtxUaOcspCertInfo chkcertInfo, out int WSAResponse, host, port, 10);
            info = new OcspCertInfo();

            if (retu == 0)
            {
                info.Status = (OcspCertStatus)chkcertInfo.CertStatus;
                if (chkcertInfo.RevocationDate > new DateTime(1970, 1, 2) &&
                    info.Status == OcspCertStatus.Ok)
                {
                    //Завжди треба перевіряти RevocationDate 
                    //Status буває не встановлений через реалізацію шару OCSP
                    info.Status = OcspCertStatus.Revoked;
                }
                info.RevokationDate = (chkcertInfo.RevocationDate.Year > 1970) ? chkcertInfo.RevocationDate : (DateTime?)null;
                info.CrlReason = chkcertInfo.CrlReason;
            }
            return retu;
        }


        /// <summary>
        /// Compares the leading bytes of arr with key; a null arr or one shorter than key gives
        /// false.
        /// </summary>
        private static bool ArrayStartsWith(byte[] arr, byte[] key)
        {
            if (arr == null || arr.Length < key.Length)
                return false;
            for (int i = 0; i < key.Length; i++)
            {
                if (arr[i] != key[i])
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Asks the native library for the buffer type. When it reports 0, the method tries the
        /// known prefix constants in a fixed order and then the envelope type, which maps 1 to
        /// CAdES signed and 2 to CAdES encrypted; anything else stays 0.
        /// </summary>
        public static USCBuffType Buffer_GetType(byte[] pBuf)
        {
            int n;
            int buf =
                _UCLD.UCLD_Buffer_GetType(
                _UniLib, pBuf, pBuf.Length, out n);
            if (buf == 0)
            {
                if (ArrayStartsWith(pBuf, cTRANSPORTABLE))
                    return USCBuffType.BUF_TRANSPORTABLE;
                if (ArrayStartsWith(pBuf, cCERTCRYPT))
                    return USCBuffType.BUF_USC_CERTCRYPT;
                if (ArrayStartsWith(pBuf, cPACKED_XML))
                    return USCBuffType.BUF_PACKED;
                if (ArrayStartsWith(pBuf, cZPOSTTRANSPORTABLE))
                    return USCBuffType.BUF_ZPOSTTRANSPORTABLE;
                if (ArrayStartsWith(pBuf, cEDI_MEDOC_XCHG))
                    return USCBuffType.BUF_EDI_MEDOC_XCHG;
                if (ArrayStartsWith(pBuf, cEDI_DATA))
                    return USCBuffType.BUF_EDI_DATA;
                if (0 == UCLCTX_GetEnvelopeType(pBuf, pBuf.Length, out buf))
                {
                    switch (buf)
                    {
                        case 1: buf = (int)USCBuffType.BUF_CADES_SIGN; break;
                        case 2: buf = (int)USCBuffType.BUF_CADES_CRYPT; break;
                        default: buf = 0; break;
                    }
                }
                else buf = 0;
            }
            // Enum.Parse accepts the numeric string, so a native value that is not a named member
            // is still returned as that number cast to USCBuffType.
            return (USCBuffType)System.Enum.Parse(typeof(USCBuffType), buf.ToString());
        }
        /// <summary>
        /// Identifies the type from a leading NUL-terminated ASCII signature looked up in
        /// _BufTypeSignatures, and falls back to the native envelope type. The return value is
        /// always 0, so the type comes only through buffType.
        /// </summary>
        public static int Buffer_GetTypeEx(byte[] pBuf, out USCBuffType buffType)
        {
            int i = 0;
            buffType = USCBuffType.BUF_UNKNOWN;
            // Finds the first zero byte; without one the whole ASCII lookup is skipped.
            for (; i < pBuf.Length && pBuf[i] != (byte)0; i++) ;
            if (i < pBuf.Length)
            {
                //ascii search
                string s = Encoding.ASCII.GetString(pBuf, 0, i);
                if (!_BufTypeSignatures.TryGetValue(s, out buffType))
                {
                    // unicrypt 
                    int j = s.IndexOf('_');
                    if (j > 0)
                    {
                        string s2 = s.Substring(j);
                        if (!_BufTypeSignatures.TryGetValue(s2, out buffType))
                            buffType = USCBuffType.BUF_UNKNOWN;
                    }
                    else
                    {
                        buffType = USCBuffType.BUF_UNKNOWN;
                    }
                }
            }
            //unknown - try get buffer type from unicrypt'a
            //correct type is important for get timestamp functions
            if (buffType == 0)
            {
                int envType;
                i = UCLCTX_GetEnvelopeType(pBuf, pBuf.Length, out envType);
                if (i == 0)
                {
                    switch (envType)
                    {
                        case 1: buffType = USCBuffType.BUF_CADES_SIGN; break;
                        case 2: buffType = USCBuffType.BUF_CADES_CRYPT; break;
                        default: break;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Создает таймштамп. Проверяет тип buffer и сам генерит и добавляет таймштамп. 
        /// </summary>
        public static unsafe int Timestamp_MakeP(int Nmr
            , byte[] pInBuf, out byte[] pOutBuf
            , out TTSSrvErrCdBits pSrvResp
            , out int pWSAResp
            , string pHost, ushort pPort, uint pTimeout
            , bool cadesSign
            , int cadesSignNmr
            , byte[] userCert)
        {
            int retu;
            byte[] resBuf;
            int outBufLen = 0;
            pOutBuf = null;
            pWSAResp = 0;
            pSrvResp = TTSSrvErrCdBits.enTTSSrvErr_Succ;
            byte[] tsptr;
            var Info = new UACADESInfo();

            // The pinned scratch array of input length becomes the common buffer that the
            // container-info call fills in.
            fixed (byte* ptr = new byte[pInBuf.Length])
            {
                Info.commonBuffer.data = (IntPtr)ptr;
                Info.commonBuffer.datalen = pInBuf.Length;
                if (cadesSign)
                {
                    // For CAdES input the signer is chosen by cadesSignNmr. Otherwise the buffer
                    // has to be of the own signed type (code 9 if not), and parsing starts past
                    // the signature prefix constant plus 4 bytes, so a prefix of length L puts the
                    // container at offset L+4.
                    retu = UCLCTX_GetContainerInfo(pInBuf, pInBuf.Length, cadesSignNmr, ref Info);
                }
                else
                {
                    if (Buffer_GetType(pInBuf) != USCBuffType.BUF_UNI_SIGN)
                        return 9;
                    fixed (byte* pSource = pInBuf)
                    {
                        var offset = cUA1_SIGN.Length + 4;
                        retu = UCLCTX_GetContainerInfoPtr((IntPtr)pSource + offset, pInBuf.Length - offset, cadesSignNmr, ref Info);
                    }
                }
                if (retu != 0)
                {
                    return retu;
                }
                // An empty signature gives code 1; otherwise the signature bytes are copied out
                // and a timestamp is requested over them.
                if (Info.signature.datalen == 0 || Info.signature.data == IntPtr.Zero)
                    return 1;
                resBuf = new byte[Info.signature.datalen];
                Marshal.Copy(Info.signature.data, resBuf, 0, resBuf.Length);
                retu = RequestTimestamp(null, resBuf, userCert, out tsptr, out pWSAResp, pHost, pPort, (int)pTimeout);

            }
            if (retu == 0)
            {
                if (cadesSign)
                {
                    // Uses the two-call pattern again: the first call with a null output only sets
                    // outBufLen, and the second writes the stamped buffer.
                    retu = UCLCTX_AddTimestampExt(pInBuf, pInBuf.Length, cadesSignNmr, tsptr, tsptr.Length, null, ref outBufLen);
                    if (retu == 0)
                    {
                        pOutBuf = new byte[outBufLen];
                        retu = UCLCTX_AddTimestampExt(pInBuf, pInBuf.Length, cadesSignNmr, tsptr, tsptr.Length, pOutBuf, ref outBufLen);
                    }
                }
                else
                {
                    retu = UCLUA1_AddTimestampExt(pInBuf, pInBuf.Length, tsptr, tsptr.Length, null, ref outBufLen);
                    if (retu == 0)
                    {
                        pOutBuf = new byte[outBufLen];
                        retu = UCLUA1_AddTimestampExt(pInBuf, pInBuf.Length, tsptr, tsptr.Length, pOutBuf, ref outBufLen);
                    }
                }
            }
            if (retu == 0 && pOutBuf.Length != outBufLen)
            {
                Array.Resize(ref pOutBuf, outBufLen);
            }

            // Any failure leaves pOutBuf null, so a non-null result always goes with code 0.
            if (retu != 0)
            {
                pOutBuf = null;
            }
            return retu;

        }


        public static string GetLibCSKName(uint nmr)
        {
            // The native call writes the library name into this builder, capped at its capacity of
            // 80.
            StringBuilder lcname = new StringBuilder(80);
            _UCLD.UCLD_GetLibCSKName(_UniLib, (int)nmr, lcname, lcname.Capacity);
            return lcname.ToString();
        }

        /// <summary>
        /// Создает Request 
        /// </summary>
        /// <param name="privateKey">Ключевой контейнер</param>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, string password
            , out byte[] privateKey
            , out byte[] request1, out string privateKeyId1
            , out byte[] request2, out string privateKeyId2
            , bool genBoth, bool genSignOnly)
        {
            // Passes a null token tag, which leads to the overload that returns the key container
            // as a byte array instead of keeping it on a token.
            return CreateSimpleCertRequest(Nmr, requestInfo, null, password, out privateKey, out request1, out privateKeyId1, out request2, out privateKeyId2
                , genBoth, genSignOnly);
        }

        /// <summary>
        /// Generates a request with the key held on a token. For a remote slot whose service object
        /// lives outside this AppDomain, the three secrets are AES-encrypted and the whole call is
        /// forwarded. Otherwise the token is connected, the key-generation overload runs with the
        /// connection tag, and the key is always disconnected in the finally block.
        /// </summary>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo,
            string namedTokenUser, string namedTokenPassword, 
            string password, UADongleId token,
            out byte[] request1, out string privateKeyId1, out byte[] request2, out string privateKeyId2
                , bool genBoth, bool genSignOnly)
        {
            Logger.Write(LogLevel.DEBUG, "UCW.CreateSimpleCertRequest, token: {0}", token);
            if(token.RemoteSlot && System.Runtime.Remoting.RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                Dongles_AesEncryptPassword(srvTokens, namedTokenUser, out byte[] NamedTokenUserCrypt, out byte[] aesIv1);
                Dongles_AesEncryptPassword(srvTokens, namedTokenPassword, out byte[] NamedTokenPasswordCrypt, out byte[] aesIv2);
                Dongles_AesEncryptPassword(srvTokens, password, out byte[] passwordCrypt, out byte[] aesIv3);
                return srvTokens.CreateSimpleCertRequest(Nmr,
                    requestInfo, 
                    null,
                    NamedTokenUserCrypt, NamedTokenPasswordCrypt, passwordCrypt,
                    aesIv3, token,
                    out request1, out privateKeyId1, out request2, out privateKeyId2,
                    genBoth, genSignOnly);
            }
            request1 = null; privateKeyId1 = null;request2 = null; privateKeyId2 = null;
            int retu;
            int nkTag;
            if (token.UseNamedKeys)
            {
                var namedTokenUserEnc = Dongles_Pass(
                    token, namedTokenUser,
                    namedTokenPassword, null);
                StringBuilder kid = new StringBuilder();
                // The named-key identifier is DRFO, or EDRPOU when DRFO is empty, then a usage
                // marker, an underscore and a 14-digit local timestamp; CS when both keys are
                // generated, C when KeyUsage has bit 0x0008, otherwise S.
                kid.Append(string.IsNullOrEmpty(requestInfo.DRFO) ? requestInfo.EDRPOU : requestInfo.DRFO);
                // если нужно будет гененрировать два ключа - в один помещаем сигнатурный, на другой кладем шифрующий. 
                if (genBoth)
                {
                    kid.Append("CS");
                }
                else
                {
                    if ((requestInfo.KeyUsage & 0x0008) == 0x0008)
                    {
                        //кладем шифрующий 
                        kid.Append("C");
                    }
                    else
                        kid.Append("S");
                }
                kid.Append("_");
                kid.Append(DateTime.Now.ToString("yyyyMMddHHmmss"));
                retu = TranslateError(UCLDongles_ConnectNamedKey(
                    token.ProviderName, token.SlotId, namedTokenUserEnc, kid.ToString(), null, password
                    , out nkTag));
                // After connecting, the password passed on becomes three CRLF-separated lines: the
                // processed user value, the key identifier, and the original password.
                password = namedTokenUserEnc + "\r\n" + kid + "\r\n" + password;
            }
            else
            {
                retu = Dongles_ConnectKey(token, password, out nkTag);
            }
            if (retu != 0)
            {
                return retu;
            }
            try
            {
                // The private-key output is thrown away here because the key stays on the token.
                retu = CreateSimpleCertRequest(Nmr, requestInfo, 
                    (int?)nkTag, 
                    password, out var theKeyBuf, 
                    out request1, out privateKeyId1, out request2, out privateKeyId2
                    , genBoth, genSignOnly);
            }
            finally
            {
                Dongles_DisconnectKey(nkTag);
            }
            return retu;
        }

        /// <summary>
        /// Fills fixed request parameters and calls the native generator twice, first for sizes and
        /// then for data. With genBoth, a signing request (KeyUsage 0x00C0, scheme PB6) and an
        /// encryption request (KeyUsage 0x0008) are produced together. The subject key identifiers
        /// come back as the key IDs.
        /// </summary>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, int? tokenTag, string password
            , out byte[] privateKey
            , out byte[] request1, out string privateKeyId1
            , out byte[] request2, out string privateKeyId2
            , bool genBoth, bool genSignOnly)
        {
            int retu;
            int pkSize = 0;
            int request1Size = 0;
            int request2Size = 0;
            // genSignOnly selects scheme PB6, otherwise PB9; genBoth later forces PB6 for the
            // signing part.
            requestInfo.paramsId = genSignOnly ? TenSigningScheme.enDSTU4145_PB6 : TenSigningScheme.enDSTU4145_PB9;
            requestInfo.HasLimitValue = 0;
            requestInfo.CurrencyCode = "UAH";
            requestInfo.Exponent = 6;
            requestInfo.Amount = 1;
            requestInfo.IsQualified = 1;
            UAReqInfo signInfo = requestInfo;
            UAReqInfo cryptInfo = requestInfo;
            // при генерации двух ключей: первый - сигнатурный, второй - шифрующий
            if (genBoth)
            {
                signInfo.KeyUsage = 0x00C0;
                signInfo.paramsId = TenSigningScheme.enDSTU4145_PB6;
                cryptInfo.KeyUsage = 0x0008;
            }
            privateKey = null; request1 = null; privateKeyId1 = null; request2 = null; privateKeyId2 = null;
            IntPtr cryptInfoPtr = IntPtr.Zero;
            if (genBoth)
            {
                // The encryption request info goes through unmanaged memory so the library can
                // write its subject key identifier back; it is read back after success and freed
                // on both the error and the normal path.
                cryptInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UAReqInfo)));
                Marshal.StructureToPtr(cryptInfo, cryptInfoPtr, false);
            }
            // With a token, pkSize carries the connection tag into the native call rather than a
            // buffer size, and it is set again before the second call because the first one may
            // overwrite it.
            if (tokenTag.HasValue)
                pkSize = tokenTag.Value;
            // первый вызов - получаем размеры буферов
            retu = TranslateError(UCLCTX_CreateSimpleCertRequest(ref signInfo, cryptInfoPtr, password, null, ref pkSize, null, ref request1Size, null, ref request2Size));
            if (retu != 0)
            {
                if (cryptInfoPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(cryptInfoPtr);
                return retu;
            }
            if (tokenTag.HasValue)
            {
                privateKey = null;
                pkSize = tokenTag.Value;
            }
            else
                privateKey = new byte[pkSize];
            request1 = new byte[request1Size];
            // A second request buffer is allocated only when the size query reports one.
            if (request2Size > 0)
                request2 = new byte[request2Size];
            retu = TranslateError(UCLCTX_CreateSimpleCertRequest(ref signInfo, cryptInfoPtr, password, privateKey, ref pkSize, request1, ref request1Size, request2, ref request2Size));
            if (retu == 0)
            {
                if (!tokenTag.HasValue && privateKey.Length != pkSize)
                    Array.Resize(ref privateKey, pkSize);
                if (request1.Length != request1Size)
                    Array.Resize(ref request1, request1Size);
                if (request2 != null && request2.Length != request2Size)
                    Array.Resize(ref request2, request2Size);
                // Trailing zero bytes of the fixed identifier array are dropped before ASCII
                // decoding, so bytes A B 1 2 0 0 give AB12.
                int idLen = signInfo.subjectKeyIdentifier.Length;
                while (idLen > 0 && signInfo.subjectKeyIdentifier[idLen - 1] == 0)
                    idLen--;
                privateKeyId1 = Encoding.ASCII.GetString(signInfo.subjectKeyIdentifier, 0, idLen);
                if (cryptInfoPtr != IntPtr.Zero)
                {
                    cryptInfo = (UAReqInfo)Marshal.PtrToStructure(cryptInfoPtr, typeof(UAReqInfo));
                    idLen = cryptInfo.subjectKeyIdentifier.Length;
                    while (idLen > 0 && cryptInfo.subjectKeyIdentifier[idLen - 1] == 0)
                        idLen--;
                    privateKeyId2 = Encoding.ASCII.GetString(cryptInfo.subjectKeyIdentifier, 0, idLen);
                }
            }
            if (cryptInfoPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(cryptInfoPtr);
            return retu;
        }

        /// <summary>
        /// получает информацию о ключе, который лежит в privateKey.
        /// password - пароль к ключу
        /// </summary>
        public static int GetCertIdByKey(byte[] privateKey, string password, out string cert1Id, out string cert2Id)
        {
            cert1Id = null; cert2Id = null;
            int retu;
            byte[] buf1 = new byte[64]; byte[] buf2 = new byte[64];
            retu = UCLCTX_GetSubjectKeyIdentifier(privateKey, privateKey == null ? 0 : privateKey.Length, password, buf1, buf2);
            if (retu == 0)
            {
                cert1Id = Encoding.ASCII.GetString(buf1);
                cert2Id = Encoding.ASCII.GetString(buf2);
                return retu;
            }
            if (privateKey == null || privateKey.Length == 0)
                return 1;


            int klen = privateKey.Length;
            if (klen < 2)
                return 7;
            // Layout: 2-byte tag, 4-byte length, that many bytes, another 4-byte length, then the
            // storage whose first bytes, at most 255, are decoded as the ID. Example: 20 bytes
            // with first length 6 and storage length 4 passes both checks, since 2+4+6+4=16 and
            // 16+4=20, and 4 bytes are read.
            if (privateKey[0] == 'B' && privateKey[1] == 'Z')
            {
                unsafe
                {
                    fixed (byte* pstart = privateKey)
                    {
                        byte* p = pstart;
                        if (klen < 2 + 4)
                            return 7;
                        p += 2;
                        int piSize = *(int*)p;
                        p += 4;
                        // Each length is checked for being negative and against the remaining
                        // bytes before the pointer moves past it.
                        if (piSize < 0 || klen < 2 + 4 + piSize + 4)
                            return 7;
                        p += piSize;
                        int storageSize = *(int*)p;
                        p += 4;
                        if (storageSize < 0 || klen < 2 + 4 + piSize + 4 + storageSize)
                            return 7;
                        byte[] buffer = new byte[Math.Min(storageSize, 255)];
                        Marshal.Copy((IntPtr)p, buffer, 0, buffer.Length);
                        cert1Id = Encoding.ASCII.GetString(buffer);
                    }
                }
            }
            else if (privateKey[0] == 'Q' && privateKey[1] == 'L')
            {
                unsafe
                {
                    fixed (byte* pstart = privateKey)
                    {
                        byte* p = pstart;
                        if (klen < 2 + 4)
                            return 7;
                        p += 2;
                        int piSize = *(int*)p;
                        p += 4;
                        if (piSize < 0 || klen < 2 + 4 + piSize + 4)
                            return 7;
                        p += piSize;
                        int storageSize = *(int*)p;
                        p += 4;
                        if (storageSize < 0 || klen < 2 + 4 + piSize + 4 + storageSize)
                            return 7;
                        byte[] buffer = new byte[Math.Min(storageSize, 255)];
                        Marshal.Copy((IntPtr)p, buffer, 0, buffer.Length);
                        cert1Id = Encoding.ASCII.GetString(buffer);
                    }
                }
            }
            else
            {
                return 9;
            }
            return 0;

        }

        /// <summary>
        /// Uses the two-call pattern: a size query with a null buffer, then re-encryption into a
        /// buffer of that size, trimmed to the final length.
        /// </summary>
        public static int ChangeKeyPassword(int Nmr, string oldPwd, byte[] oldPK, string newPwd, out byte[] newPK)
        {
            int retu;
            int newBufSize = 0;
            newPK = null;
            retu = _UCLD.UCLD_ChangeKeyPassword(_UniLib, Nmr, oldPwd, oldPK, oldPK.Length, newPwd, null, ref newBufSize);
            if (retu != 0)
                return retu;
            newPK = new byte[newBufSize];
            retu = _UCLD.UCLD_ChangeKeyPassword(_UniLib, Nmr, oldPwd, oldPK, oldPK.Length, newPwd, newPK, ref newBufSize);
            if (retu == 0 && newPK.Length != newBufSize)
                Array.Resize(ref newPK, newBufSize);
            return retu;
        }

        /// <summary>
        /// The first call fills CRLinfo and the revoked-entry count, the second fills an array of
        /// that count; on an early failure the caller gets an empty array, not null. Lengths come
        /// from CrlBuf itself.
        /// </summary>
        public static int CRL_GetInfo(int nmr, byte[] CrlBuf, int CrlSize, out UACRLinfo CRLinfo, out UARevCert[] revokedCertArray)
        {
            int retu;
            int pvNman = 0;
            CRLinfo = new UACRLinfo();
            revokedCertArray = new UARevCert[0];
            retu = _UCLD.UCLD_CRL_GetInfo(_UniLib, nmr, CrlBuf, CrlBuf.Length, ref CRLinfo, null, ref pvNman);
            if (retu != 0)
                return retu;
            revokedCertArray = new UARevCert[pvNman];
            retu = _UCLD.UCLD_CRL_GetInfo(_UniLib, nmr, CrlBuf, CrlBuf.Length, ref CRLinfo, revokedCertArray, ref pvNman);
            return retu;
        }

        /// <summary>
        /// Extracts the encrypted payload and the recipient certificate, either by checking and
        /// unwrapping a signed buffer or by splitting a certificate-plus-crypt buffer. Outputs are
        /// set only when the result really has the encrypted type. Other buffer types give 0 with
        /// both outputs null, so callers must test the outputs as well as the code.
        /// </summary>
        private static int GetCertForDecrypt(
            byte[] pInBuf, out byte[] pOutBuf, out byte[] pCertBuf)
        {
            pOutBuf = null;
            pCertBuf = null;
            if (pInBuf == null || pInBuf.Length == 0)
                return 1;
            byte[] pCBuf;
            int nRetCode = 0;
            USCBuffType nInBufType = Buffer_GetType(pInBuf);
            if (nInBufType == USCBuffType.BUF_UNI_SIGN)
            {
                // A valid signature whose payload is not encrypted still returns the
                // signature-check code, with the outputs cleared.
                nRetCode = SignCheckValid(pInBuf, out pOutBuf, out pCertBuf);
                if (nRetCode != (int)CryptErrors.CRYPT_OK
                        || Buffer_GetType(pOutBuf) != USCBuffType.BUF_UNI_CRYPT)
                {
                    pOutBuf = null;
                    pCertBuf = null;
                }
            }
            else if (nInBufType == USCBuffType.BUF_USC_CERTCRYPT)
            {
                // GetCryptCert takes the buffer by ref, so pInBuf may be replaced before its type
                // is checked.
                nRetCode =
                    GetCryptCert(ref pInBuf, out pCBuf);
                if (nRetCode == 0 && Buffer_GetType(pInBuf) == USCBuffType.BUF_UNI_CRYPT)
                {
                    pOutBuf = pInBuf;
                    pCertBuf = pCBuf;
                }
            }
            return nRetCode;
        }

        public static string GetRegErrMessage(int code)
        {
            return string.Empty;
        }

        public static string GetCryptErrorString(int errorNum)
        {
            // Only values defined in CryptErrors are looked up; any other number gives an empty
            // string.
            var err_msg = string.Empty;
            var err_code = errorNum;
            if (Enum.IsDefined(typeof(CryptErrors), err_code))
            {
                return GetCryptErrorString((CryptErrors)Enum.ToObject(typeof(CryptErrors), err_code));
            }
            return err_msg;

        }
        public static string GetCryptErrorString(CryptErrors cryptError)
        {
            string err_msg = string.Empty;
            try
            {
                // Messages are looked up by enum member name. Exceptions are swallowed into an
                // empty string, and ResourceManager.GetString gives null for a missing name.
                err_msg = CryptErrorsStringRes.ResourceManager.GetString(cryptError.ToString());
            }
            catch { }
            return err_msg;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TraceErrorMessage(int err_code, byte[] cert_body)
        {
            // DontTrace is set for the length of the trace and cleared in finally. Because
            // UCL_Cert_GetStructB traces its own failures, this keeps certificate parsing inside a
            // trace from starting a nested trace.
            if (DontTrace > 0)
                return;
            if (err_code == 0)
                return;
            try
            {
                DontTrace = 1;
                StringBuilder sb = new StringBuilder("#TraceErrorMessage#2#"); sb.AppendLine();
                // The cast prints the enum member name, or the bare number when the code is not
                // defined in CryptErrors.
                sb.AppendLine(string.Format("[UniCrypt.error] ({0}){1}", DateTime.Now, ((CryptErrors)err_code).ToString()));
                if (cert_body != null)
                {
                    UACertInfo certInfo;
                    if (UCL_Cert_GetStructB(cert_body, out certInfo) == 0)
                    {
                        sb.AppendLine("CertSerial: " + certInfo.SN);
                        sb.AppendLine("PubKeyId: " + certInfo.SerialUSC);
                        sb.AppendLine("IssuerName: " + certInfo.Issuer);
                        sb.AppendLine("Level: " + certInfo.Type.ToString());
                    }
                }
                else
                {
                    sb.AppendLine("Certificate buffer is empty");
                }
                LogError(err_code, sb.ToString());
            }
            finally
            {
                DontTrace = 0;
            }
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so StackFrame(1) names the method
        /// that called it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TraceErrorMessage(int err_code, byte[] cert_body, int Nmr)
        {
            if (DontTrace > 0)
                return;
            if (err_code == 0)
                return;
            try
            {
                DontTrace = 1;
                System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1, true);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("[UniCrypt.error] ({0}){1}", DateTime.Now, ((CryptErrors)err_code).ToString()));
                sb.AppendLine("Caller method: " + sf.GetMethod().Name);
                sb.AppendLine("Library #: " + Nmr.ToString());
                if (cert_body != null)
                {
                    UACertInfo certInfo;
                    if (UCL_Cert_GetStructB(cert_body, out certInfo) == 0)
                    {
                        sb.AppendLine("CertSerial: " + certInfo.SN);
                        sb.AppendLine("PubKeyId: " + certInfo.SerialUSC);
                        sb.AppendLine("IssuerName: " + certInfo.Issuer);
                        sb.AppendLine("Level: " + certInfo.Type.ToString());
                    }
                }
                else
                {
                    sb.AppendLine("Certificate buffer is empty");
                }
                Logger.LogError("UniCryptWrapper.TraceErrorMessage", sb.ToString());
            }
            finally
            {
                DontTrace = 0;
            }
        }

        /// <summary>
        /// Forwards to the fuller CadesCheckSign overload and discards two of its outputs.
        /// </summary>
        public static int CadesCheckSign(byte[] inBuf, out List<byte[]> signersCert, out List<UATSInfo> signersTimestamp, out byte[] outBuf)
        {
            return CadesCheckSign(inBuf, out signersCert, out _, out signersTimestamp, out _, out outBuf);
        }
    }
}
