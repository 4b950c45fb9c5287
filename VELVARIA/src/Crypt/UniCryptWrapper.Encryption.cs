using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;
using System.Xml;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        #region HA TSP (High Availability Time Stamping Protocol)

        /// <summary>
        /// Добавление метки времени (УКЦ. Дополнение сообщения меткой времени)
        /// </summary>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="origEnvelope">Буфер, в который входящие данные; до подписания</param>
        /// <param name="cert">Буфер, который выходящие данные; после подписания</param>
        /// <param name="envelope"></param>
        /// <param name="WSAResponse">Код HTTP ответа</param>
        /// <param name="host"></param>
        /// <param name="hostUrl"></param>
        /// <returns>0, если не возникло ошибок, код ошибки, не равный 0</returns>
        public static int UA1_AddTimestamp(long userId, byte[] origEnvelope, byte[] cert, out byte[] envelope, out int WSAResponse, out string host, out string hostUrl)
        {
            TTSSrvErrCdBits errBits;
            return Timestamp_MakeP(userId, _NmrDefaultCryptLib, origEnvelope, out envelope, out errBits, out WSAResponse,
                                       5, false, 0, cert, out host, out hostUrl);
        }

        /// <summary>
        /// Returns indices into _TSHosts in the order to try them: enabled hosts first, disabled
        /// ones after, and the host given by oldHost/oldPort moved to the very front when enabled
        /// or the very end when disabled.
        /// </summary>
        private static List<int> GetTSHosts(string oldHost, ushort oldPort)
        {
            // The host list is built once from the database and cached in _TSHosts; later calls
            // reuse it and never reread the table.
            var tsHosts = _TSHosts;
            if (tsHosts == null)
            {
                // TSRandom is recreated only on this first load; nothing in this method reads it.
                TSRandom = new Random();
                tsHosts = new List<TSHost>();
                // инициализируем сервера из базы
                foreach (DataRow row in cpIntf.GetTSHosts().Rows)
                {
                    // ErrorDate of DateTime.MinValue is the "no recorded error" state that
                    // EnableTSHost also uses when re-enabling a host.
                    tsHosts.Add(new TSHost
                    {
                        Host = row["SERVER"].ToString(),
                        Port = (ushort) Convert.ToInt32(row["PORT"]),
                        ErrorDate = DateTime.MinValue
                    });
                }

                _TSHosts = tsHosts;
            }

            // Example: hosts A(enabled), B(disabled), C(enabled) with oldHost = A gives [C, B]
            // after the loop, then A is inserted at the front: [0, 2, 1].
            var ret = new List<int>(tsHosts.Count);
            int oldHostIdx = -1;
            for (var i = 0; i < tsHosts.Count; i++)
            {
                TSHost host = tsHosts[i];
                // The host name comparison ignores case, the port must match exactly; only the
                // first match is remembered if the list has duplicates.
                if (String.Compare(host.Host, oldHost, true) == 0 && host.Port == oldPort)
                {
                    oldHostIdx = i;
                    continue;
                }

                if (host.Enabled)
                {
                    // Inserting at the front reverses the database order among enabled hosts;
                    // disabled hosts keep their database order at the end.
                    ret.Insert(0, i);
                }
                else
                {
                    ret.Add(i);
                }
            }

            if (oldHostIdx >= 0)
            {
                if (tsHosts[oldHostIdx].Enabled)
                {
                    ret.Insert(0, oldHostIdx);
                }
                else
                {
                    ret.Add(oldHostIdx);
                }
            }

            return ret;
        }

        /// <summary>
        /// Marks a host as failed (ErrorDate = now) or healthy (ErrorDate = MinValue); out-of-range
        /// indices are ignored. Requires GetTSHosts to have filled _TSHosts first, otherwise
        /// _TSHosts is null here.
        /// </summary>
        private static void EnableTSHost(int idx, bool enabled)
        {
            if (idx >= 0 && idx < _TSHosts.Count)
            {
                _TSHosts[idx].ErrorDate = enabled ? DateTime.MinValue : DateTime.Now;
            }
        }

        /// <summary>
        /// Переподключиться к ранее отключенным TSP-серверам (не синхронизированы больше 2 часов)
        /// </summary>
        /// <returns></returns>
        private static bool GovRecheckTSHosts()
        {
            // The first call only starts the 120-minute window, so it always returns false.
            if (_LastAllTSDisabled == DateTime.MinValue)
            {
                _LastAllTSDisabled = DateTime.Now;
            }

            if ((DateTime.Now - _LastAllTSDisabled).TotalMinutes > 120)
            {
                foreach (TSHost host in _TSHosts)
                {
                    host.ErrorDate = DateTime.MinValue;
                }

                // Restarts the window, so the next full reset is at least 120 minutes away.
                _LastAllTSDisabled = DateTime.Now;
                return true;
            }

            return false;
        }

        public static string MakeUrl(long userId, string host)
        {
            return host;
        }

        /// <summary>
        /// Является ли код ошибки связанным с проблемами коннекта к TSP серверу?
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        public static bool IsTSPConnectError(int err)
        {
            // Only failures to connect or to send the request count; other TSP errors are not
            // treated as connection problems.
            return err == (int)UniCryptErrorCodes.UC_CONTEXT_ERR_CONNECT ||
                err == (int)UniCryptErrorCodes.UC_CONTEXT_ERR_SENDREQUEST;
        }

        #endregion

        #region Sign, Encrypt & Decrypt & Check SK|Cert match

        /// <summary>
        /// Проверить подпись и выделить из буфера подпись и подписанные данные
        /// </summary>
        /// <param name="InBuf">Буфер с подписью</param>
        /// <param name="OutBuf">Выделенные из буфера InBuf данные, если подпись корректна</param>
        /// <param name="CertBuf">сертификат</param>
        /// <param name="pLibIdx">CRYPTOCOM Library Index: -1 = пользовательсиая библиотека, 
        /// 0 = базовая библиотека, 1 = первая УЦ-библиотека. Free TSP = 2, Commercial TSP = 3</param>
        /// <returns></returns>
        public static int SignCheckValid(byte[] InBuf, out byte[] OutBuf, out byte[] CertBuf, out int pLibIdx)
        {
            var OutSize = 0;
            var CertSize = 0;
            OutBuf = null;
            CertBuf = null;
            // First call with null output buffers only asks the library for the needed sizes of
            // the data and the certificate.
            var Ret = TranslateError(UCLD_Sign_CheckValidPRoot(_UniLib, InBuf, InBuf.Length, null, ref OutSize, null, ref CertSize, out pLibIdx, 1));
            // On failure the out parameters are null and pLibIdx is -1, whatever the first call
            // wrote into it.
            if (Ret != (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                OutBuf = null;
                CertBuf = null;
                pLibIdx = -1;
                return Ret;
            }

            // Second call fills buffers of the sizes reported by the first call; the library may
            // then report smaller actual sizes.
            OutBuf = new byte[OutSize];
            CertBuf = new byte[CertSize];
            Ret = TranslateError(UCLD_Sign_CheckValidPRoot(_UniLib, InBuf, InBuf.Length, OutBuf, ref OutSize, CertBuf, ref CertSize, out pLibIdx, 1));
            if (Ret == (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                // сертификат в конвертах часто дополнен "мусором"
                if (OutBuf.Length != OutSize)
                    Array.Resize(ref OutBuf, OutSize);
                // Buffers are trimmed to the sizes reported by the second call, so callers never
                // see the trailing bytes.
                if (CertBuf.Length != CertSize)
                    Array.Resize(ref CertBuf, CertSize);
            }

            return Ret;
        }

        /// <summary>
        /// Проверить подпись и выделить из буфера подпись и подписанные данные
        /// </summary>
        /// <param name="InBuf">Буфер с подписью</param>
        /// <param name="OutBuf">Выделенные из буфера InBuf данные, если подпись корректна</param>
        /// <param name="CertBuf">сертификат</param>
        /// <returns></returns>
        public static int SignCheckValid(byte[] InBuf, out byte[] OutBuf, out byte[] CertBuf)
        {
            int pLibIdx;
            return SignCheckValid(InBuf, out OutBuf, out CertBuf, out pLibIdx);
        }

        /// <summary>
        /// Проверить подпись и выделить данные
        /// </summary>
        /// <param name="InBuf">Буфер с подписью</param>
        /// <param name="OutBuf">Выделенные из буфера InBuf данные, если подпись корректна</param>
        /// <returns></returns>
        public static int SignCheckValid(byte[] InBuf, out byte[] OutBuf)
        {
            int pLibIdx;
            // The certificate is extracted but discarded; only the signed data is returned.
            byte[] CertBuf = null;
            return SignCheckValid(InBuf, out OutBuf, out CertBuf, out pLibIdx);
        }

        /// <summary>
        /// Проверить подпись и выделить из буфера подпись и подписанные данные
        /// </summary>
        /// <param name="InBuf">Подписанные данные</param>
        /// <param name="SignBuf">Подписанные данные</param>
        /// <param name="CertBuf">Строуктура с данными сертификата</param>
        public static int SignCheckValidExt(byte[] InBuf, byte[] SignBuf, out byte[] CertBuf)
        {
            // Algorithm type passed to the library; the same value is used by MakeSignExt.
            const int GOST_R_TYPE = 9;

            var CertSize = 0;
            // Size query first (null certificate buffer), then the real call, the same two-pass
            // pattern as SignCheckValid.
            var ret = TranslateError(UCLD_Sign_CheckValidExtRoot(_UniLib, GOST_R_TYPE, InBuf, InBuf.Length, SignBuf, SignBuf.Length, null, ref CertSize, 1));
            if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                CertBuf = null;
                return ret;
            }

            CertBuf = new byte[CertSize];
            ret = TranslateError(UCLD_Sign_CheckValidExtRoot(_UniLib, GOST_R_TYPE, InBuf, InBuf.Length, SignBuf, SignBuf.Length, CertBuf, ref CertSize, 1));
            if (ret == (int)UniCryptErrorCodes.UC_SUCCESS && CertBuf.Length != CertSize)
                Array.Resize(ref CertBuf, CertSize);

            return ret;
        }

        /// <summary>
        /// Создание подписи
        /// </summary>
        /// <param name="InBuf">Входящий буфер - данные для подписи</param>
        /// <param name="SignBuf">Выходной буфер - подпись</param>
        /// <param name="SKBuf">Закрытй ключ</param>
        /// <param name="token">Информация о подключаемом токене.
        /// Если null, то используется группа ключей, определенная в настройках программы.</param>
        /// <param name="CertBuf">Cертификат</param>
        /// <param name="password">Пароль</param>
        /// <returns>0 - ошибка отсутствует</returns>
        public static int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password)
        {
            // Checks the key buffer against the token before any branch, so both paths start from
            // a consistent pair.
            CheckSkDonglePair(SKBuf, token);
            int ret;
            if (token != null)
            {
                // A remote-slot token is handled by the remote service only when srvTokens is
                // really in another AppDomain; the password is sent AES-encrypted and the
                // plain-text argument is null.
                if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                {
                    Dongles_AesEncryptPassword(srvTokens, password, out var encryptPass, out var pass_iv);
                    return srvTokens.MakeSignExt(InBuf, out SignBuf, SKBuf, token, CertBuf, null, encryptPass, pass_iv);
                }
                // Tag 0 means "no connected key"; it is passed on when the token does not need
                // ConnectKey.
                var connectKeyTag = 0;
                if (Dongles_UseConnectKey(token))
                {
                    ret = Dongles_ConnectKey(token, password, out connectKeyTag);
                    if (ret != 0)
                    {
                        // If connecting fails there is nothing to disconnect, so the method
                        // returns before the try block.
                        SignBuf = null; return ret;
                    }
                }
                try
                {
                    // With SKBuf null the private overload passes connectKeyTag in place of the
                    // key length, which is how the library receives the token key.
                    ret = MakeSignExt(InBuf, out SignBuf, null, connectKeyTag, CertBuf, password);
                }
                finally
                {
                    // Disconnect mirrors the connect condition so a key connected above is always
                    // released, even when signing throws.
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(connectKeyTag);
                    }
                }
            }
            else
            {
                ret = MakeSignExt(InBuf, out SignBuf, SKBuf, 0, CertBuf, password);
            }
            return ret;
        }

        /// <summary>
        /// Создание подписи с заданием закрытого ключа
        /// </summary>
        /// <param name="InBuf">Входной буфер - данные для подписи</param>
        /// <param name="SignBuf">Выходной буфер - подпись</param>
        /// <param name="SignSKBuf">Закрытый ключ</param>
        /// <param name="CertBuf">Cертификат</param>
        /// <param name="Pwd">Пароль</param>
        /// <returns></returns>
        public static int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, byte[] CertBuf, string Pwd)
        {
            return MakeSignExt(InBuf, out SignBuf, SKBuf, 0, CertBuf, Pwd);
        }

        /// <summary>
        /// Создание подписи с заданием закрытого ключа
        /// </summary>
        /// <param name="InBuf">Входной буфер - данные для подписи</param>
        /// <param name="SignBuf">Выходной буфер - подпись</param>
        /// <param name="SignSKBuf">Закрытый ключ</param>
        /// <param name="CertBuf">Cертификат</param>
        /// <param name="Pwd">Пароль</param>
        /// <returns></returns>
        private static int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, int keyTag, byte[] CertBuf, string Pwd)
        {
            const int GOST_R_TYPE = 9;

            var len = 0;
            // The key length argument carries the key tag when SKBuf is null. First call with a
            // null output buffer returns only the signature size in len.
            var ret = TranslateError(_UCLD.UCLD_Sign_MakeExt(_UniLib, GOST_R_TYPE, InBuf, InBuf.Length,
                null, ref len, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf, CertBuf.Length, Pwd));

            if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                SignBuf = new byte[len];
                ret = TranslateError(_UCLD.UCLD_Sign_MakeExt(_UniLib, GOST_R_TYPE, InBuf, InBuf.Length,
                    SignBuf, ref len, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf, CertBuf.Length, Pwd));
                // The signature is trimmed to the length reported by the second call.
                if (ret == (int)UniCryptErrorCodes.UC_SUCCESS && SignBuf.Length != len)
                    Array.Resize(ref SignBuf, len);
            }
            else
                SignBuf = null;

            return ret;
        }

        /// <summary>
        /// Добавление в буфер InOut сертификата отправителя
        /// </summary>
        /// <param name="SenderCertBuf">сертификат отправителя</param>
        /// <param name="InOutBuf">Входной|выходной буфер</param>
        /// <param name="InOutSize">Длина входного|выходного буфера</param>
        public static void AddCertCrypt(byte[] SenderCertBuf, ref byte[] InOutBuf, int InOutSize)
        {
            // Without a sender certificate the buffer is only cut to InOutSize and no prefix is
            // added.
            if (SenderCertBuf == null || SenderCertBuf.Length == 0)
            {
                if (InOutBuf.Length != InOutSize)
                    Array.Resize(ref InOutBuf, InOutSize);
                return;
            };
            var Ret = new byte[InOutSize + cCERTCRYPT.Length + sizeof(int) + SenderCertBuf.Length];
            var startPos = 0;
            Buffer.BlockCopy(cCERTCRYPT, 0, Ret, startPos, cCERTCRYPT.Length);
            startPos += cCERTCRYPT.Length;

            var arrLen = BitConverter.GetBytes(SenderCertBuf.Length);
            Buffer.BlockCopy(arrLen, 0, Ret, startPos, arrLen.Length);
            startPos += arrLen.Length;

            Buffer.BlockCopy(SenderCertBuf, 0, Ret, startPos, SenderCertBuf.Length);
            startPos += SenderCertBuf.Length;

            Buffer.BlockCopy(InOutBuf, 0, Ret, startPos, InOutSize);

            InOutBuf = Ret;
        }

        /// <summary>
        /// Зашифровать буфер на заданный сертификат с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="RcvCertBuf">Сертификат получателя</param>
        /// <param name="SenderCertBuf">Сертификат отправителя</param>
        /// <param name="SenderSKBuf">Закрытый ключ отправителя</param>
        /// <param name="SenderPwd">Пароль закрытого ключа отправителя</param>
        /// <returns>0 - ошибки отсутствуют</returns>
        public static int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, string SenderPwd)
        {
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, SenderPwd, false);
        }

        /// <summary>
        /// Зашифровать буфер на заданный сертификат с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="RcvCertBuf">Сертификат получателя</param>
        /// <param name="SenderCertBuf">Сертификат отправителя</param>
        /// <param name="SenderSKBuf">Закрытый ключ отправителя</param>
        /// <param name="token">Информация о подключаемом токене.
        /// Если null, то используется группа ключей, определенная в настройках программы.</param>
        /// <param name="SenderPwd">Пароль закрытого ключа отправителя</param>
        /// <returns>0 - ошибки отсутствуют</returns>
        public static int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf,
            byte[] SenderSKBuf, UADongleId token, string SenderPwd)
        {
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, token, SenderPwd, false);
        }

        /// <summary>
        /// Зашифровать буфер на заданный сертификат с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="RcvCertBuf">Сертификат получателя</param>
        /// <param name="SenderCertBuf">Сертификат отправителя</param>
        /// <param name="SenderSKBuf">Закрытый ключ отправителя</param>
        /// <param name="token">Информация о подключаемом токене.
        /// Если null, то используется группа ключей, определенная в настройках программы.</param>
        /// <param name="SenderPwd">Пароль закрытого ключа отправителя</param>
        /// <param name="cadesCrypt">Использовать CMS/CAdES/RFC3852/2152</param>
        /// <returns>0 - ошибки отсутствуют</returns>
        public static int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, UADongleId token, string SenderPwd, bool cadesCrypt)
        {
            CheckSkDonglePair(SenderSKBuf, token);
            int ret;
            if (token != null)
            {
                if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                {
                    Dongles_AesEncryptPassword(srvTokens, SenderPwd, out var encryptPass, out var pass_iv);
                    return srvTokens.CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, token, null,
                            encryptPass, pass_iv, cadesCrypt);
                }
                var connectKeyTag = 0;
                if (Dongles_UseConnectKey(token))
                {
                    ret = Dongles_ConnectKey(token, SenderPwd, out connectKeyTag);
                    if (ret != 0)
                    {
                        OutBuf = null; return ret;
                    }
                }
                try
                {
                    ret = CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, null, connectKeyTag, SenderPwd, cadesCrypt);
                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(connectKeyTag);
                    }
                }
            }
            else
            {
                ret = CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, 0, SenderPwd, cadesCrypt);
            }
            return ret;
        }

        /// <summary>
        /// Зашифровать буфер на заданный сертификат с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="RcvCertBuf">Сертификат получателя</param>
        /// <param name="SenderCertBuf">Сертификат отправителя</param>
        /// <param name="SenderSKBuf">Закрытый ключ отправителя</param>
        /// <param name="SenderPwd">Пароль закрытого ключа отправителя</param>
        /// <param name="cadesCrypt">Использовать CMS/CAdES/RFC3852/2152</param>
        /// <returns></returns>
        public static int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf,
            string SenderPwd, bool cadesCrypt)
        {
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, 0, SenderPwd, cadesCrypt);
        }

        /// <summary>
        /// keyTag is used only when SenderSKBuf is null; it then takes the place of the key length
        /// in the library calls.
        /// </summary>
        private static int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf,
            byte[] SenderSKBuf, int keyTag, string SenderPwd, bool cadesCrypt)
        {
            int ret;
            var len = 0;
            OutBuf = null;

            if (cadesCrypt)
            {
                var rcptCerts = new UARecord[1];
                // RcvCertBuf is pinned with fixed so that the pointer stored in rcptCerts stays
                // valid through both native calls; both calls must stay inside this block.
                unsafe
                {
                    fixed (byte* pRcv = RcvCertBuf)
                    {
                        rcptCerts[0].data = (IntPtr)pRcv;
                        rcptCerts[0].datalen = RcvCertBuf.Length;

                        ret = TranslateError(UCLCTX_EncryptDataForRecipients(
                            InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length, SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd,
                            rcptCerts, rcptCerts.Length, null, ref len));
                        if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
                        {
                            // On a size-query failure the error is traced here and returned early,
                            // skipping the trace at the end of the method.
                            TraceErrorMessage(ret, SenderCertBuf); return ret;
                        }

                        OutBuf = new byte[len];
                        ret = TranslateError(UCLCTX_EncryptDataForRecipients(
                            InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length, SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd,
                            rcptCerts, rcptCerts.Length, OutBuf, ref len));
                    }
                }
                if (ret == (int)UniCryptErrorCodes.UC_SUCCESS && OutBuf.Length != len)
                    Array.Resize(ref OutBuf, len);
            }
            else
            {
                // The non-CAdES path needs the sender certificate's subject key identifier, used
                // as the key buffer when the key is on a token (SenderSKBuf null).
                var cInfo = new UAExtCertInfo();
                ret = UCL_Cert_GetExtStructB(SenderCertBuf, out cInfo);
                if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
                {
                    var subjectKeyIdentifier = Encoding.ASCII.GetBytes(cInfo.subjectKeyIdentifier);
                    ret = TranslateError(UCLDUA1_Encrypt(InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length,
                        SenderSKBuf == null ? subjectKeyIdentifier : SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd, RcvCertBuf, RcvCertBuf.Length, null, ref len));
                    if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
                    {
                        OutBuf = new byte[len];
                        ret = TranslateError(UCLDUA1_Encrypt(InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length,
                            SenderSKBuf == null ? subjectKeyIdentifier : SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd, RcvCertBuf, RcvCertBuf.Length, OutBuf, ref len));
                        if (ret == (int)UniCryptErrorCodes.UC_SUCCESS && OutBuf.Length != len)
                            Array.Resize(ref OutBuf, len);
                    }
                }
            }

            // Traces the result on every path that reaches here, success included;
            // TraceErrorMessage decides what to log.
            TraceErrorMessage(ret, SenderCertBuf);
            return ret;
        }

        /// <summary>
        /// Зашифровка буфера на заданные сертификаты (+/-) с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="RcpCerts">Множество сертификатов получателей</param>
        /// <param name="CertSignerBuf">Сертификат отправителя</param>
        /// <param name="SKBuf">Закрытый ключ отправителя</param>
        /// <param name="Pwd">Пароль закрытого ключа отправителя</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="cadesCrypt">Использовать CMS/CAdES/RFC3852/2152</param>
        /// <returns>true, если ошибки отсутствуют</returns>
        public static bool Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf,
            byte[] SKBuf, string Pwd, out byte[] OutBuf, bool cadesCrypt)
        {
            return Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, 0, Pwd, out OutBuf, cadesCrypt);
        }

        /// <summary>
        /// Зашифровка буфера на заданные сертификаты (+/-) с помощью закрытого ключа отправителя
        /// </summary>
        /// <param name="InBuf">Открытый буфер</param>
        /// <param name="RcpCerts">Множество сертификатов получателей</param>
        /// <param name="CertSignerBuf">Сертификат отправителя</param>
        /// <param name="SKBuf">Закрытый ключ отправителя</param>
        /// <param name="token">Информация о подключаемом токене.
        /// Если null, то используется группа ключей, определенная в настройках программы.</param>
        /// <param name="Pwd">Пароль закрытого ключа отправителя</param>
        /// <param name="OutBuf">Шифрованный буфер</param>
        /// <param name="cadesCrypt">Использовать CMS/CAdES/RFC3852/2152</param>
        /// <returns>true, если ошибки отсутствуют</returns>
        public static bool Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf,
            byte[] SKBuf, UADongleId token, string Pwd, out byte[] OutBuf, bool cadesCrypt)
        {
            bool res;
            var connectKeyTag = 0;
            CheckSkDonglePair(SKBuf, token);
            if (token != null)
            {
                if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                {
                    Dongles_AesEncryptPassword(srvTokens, Pwd, out var encryptPass, out var pass_iv);
                    return srvTokens.Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, token, null,
                        encryptPass, pass_iv, out OutBuf, cadesCrypt);
                }
                if (Dongles_UseConnectKey(token))
                {
                    if (0 != Dongles_ConnectKey(token, Pwd, out connectKeyTag))
                    {
                        OutBuf = null;
                        return false;
                    }
                }
                try
                {
                    res = Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, null, connectKeyTag, Pwd, out OutBuf, cadesCrypt);
                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(connectKeyTag);
                    }
                }
            }
            else
            {
                res = Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, 0, Pwd, out OutBuf, cadesCrypt);
            }
            return res;
        }

        private static bool Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf,
            byte[] SKBuf, int keyTag, string Pwd, out byte[] OutBuf, bool cadesCrypt)
        {
            // Формирование сертификатов получателей
            OutBuf = null;
            // The flag is overwritten, so this path always produces CAdES output whatever the
            // caller passes.
            cadesCrypt = true;  // only cades

            var len = 0;
            var rcptCerts = new UARecord[RcpCerts.Count];
            for (var i = 0; i < RcpCerts.Count; i++)
            {
                // Each recipient certificate is copied to unmanaged memory for the native call;
                // every block is freed in the loop below on both success and failure.
                rcptCerts[i].data = Marshal.AllocHGlobal(RcpCerts[i].Length);
                Marshal.Copy(RcpCerts[i], 0, rcptCerts[i].data, RcpCerts[i].Length);
                rcptCerts[i].datalen = RcpCerts[i].Length;
            }

            var ret = TranslateError(UCLCTX_EncryptDataForRecipients(
                InBuf, InBuf.Length, CertSignerBuf, CertSignerBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd,
                rcptCerts, rcptCerts.Length, null, ref len));
            if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                OutBuf = new byte[len];
                ret = TranslateError(UCLCTX_EncryptDataForRecipients(
                    InBuf, InBuf.Length, CertSignerBuf, CertSignerBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd,
                    rcptCerts, rcptCerts.Length, OutBuf, ref len));
            }

            // Freeing happens before the result is checked so that no error path leaves the copies
            // allocated; an exception from the native calls would skip it.
            for (var i = 0; i < RcpCerts.Count; i++)
            {
                Marshal.FreeHGlobal(rcptCerts[i].data);
            }
            if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                TraceErrorMessage(ret, CertSignerBuf);
                return false;
            }

            // Reached only on success, when OutBuf has been allocated.
            if (OutBuf.Length != len)
                Array.Resize(ref OutBuf, len);

            return ret == (int)UniCryptErrorCodes.UC_SUCCESS;
        }

        /// <summary>
        /// Расшифровать буфер
        /// </summary>
        /// <param name="InBuf">Закрытый буфер</param>
        /// <param name="OutBuf">Открытый буфер</param>
        /// <param name="SKBuf">Закрытый ключ получателя</param>
        /// <param name="Pwd">Пароль</param>
        /// <param name="senderCertBuf">Сертификат отправителя</param>
        /// <returns>p.TRes=0 - ошибки отсутсвуют, p.TRes=6 - подпись неверна</returns>
        public static int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, string Pwd, byte[] senderCertBuf)
        {
            return CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf, 0, Pwd, senderCertBuf);
        }

        /// <summary>
        /// Расшифровать буфер
        /// </summary>
        /// <param name="InBuf">Закрытый буфер</param>
        /// <param name="OutBuf">Открытый буфер</param>
        /// <param name="SKBuf">Закрытый ключ получателя</param>
        /// <param name="token">Информация о подключаемом токене.
        /// Если null, то используется группа ключей, определенная в настройках программы.</param>
        /// <param name="Pwd">Пароль</param>
        /// <param name="senderCertBuf">Сертификат отправителя</param>
        /// <returns>p.TRes=0 - ошибки отсутсвуют, p.TRes=6 - подпись неверна</returns>
        public static int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] senderCertBuf)
        {
            CheckSkDonglePair(SKBuf, token);
            int ret;
            if (token != null)
            {
                if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                {
                    Dongles_AesEncryptPassword(srvTokens, Pwd, out var encryptPass, out var pass_iv);
                    return srvTokens.CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf, token, null, encryptPass, pass_iv, senderCertBuf);
                }
                var connectKeyTag = 0;
                if (Dongles_UseConnectKey(token))
                {
                    ret = Dongles_ConnectKey(token, Pwd, out connectKeyTag);
                    if (ret != 0)
                    {
                        OutBuf = null; return ret;
                    }
                }
                try
                {
                    ret = CryptDecrypt(InBuf, out OutBuf, certBuf, null, connectKeyTag, Pwd, senderCertBuf);

                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(connectKeyTag);
                    }
                }
            }
            else
            {
                ret = CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf, 0, Pwd, senderCertBuf);
            }
            return ret;
        }

        /// <summary>
        /// Returns UC_SUCCESS or UC_CONTEXT_ERR_VERIFICATION_FAILED with decrypted data; any other
        /// code gives OutBuf null.
        /// </summary>
        private static int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, int keyTag, string Pwd, byte[] senderCertBuf)
        {
            int ret;
            var len = 0;

            byte[] subjectKeyIdentifier = null;
            // certBuf is optional; without it no subject key identifier is available and a length
            // of 0 is passed for the certificate.
            if (certBuf != null)
            {
                UAExtCertInfo cInfo;
                ret = UCL_Cert_GetExtStructB(certBuf, out cInfo);
                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
                {
                    OutBuf = null; return ret;
                }

                subjectKeyIdentifier = Encoding.ASCII.GetBytes(cInfo.subjectKeyIdentifier);
            }

            // An own-format encrypted buffer gets the sender certificate prefix (AddCertCrypt)
            // before decryption. InBuf is a local copy of the reference, so the caller's array is
            // not replaced.
            if (Buffer_GetType(InBuf) == USCBuffType.BUF_UNI_CRYPT && senderCertBuf != null)
            {
                AddCertCrypt(senderCertBuf, ref InBuf, InBuf.Length);
            }

            ret = TranslateError(UCLDUA1_Decrypt(InBuf, InBuf.Length, SKBuf == null ? subjectKeyIdentifier : SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, certBuf, certBuf == null ? 0 : certBuf.Length, null, ref len));
            switch (ret)
            {
                case (int)UniCryptErrorCodes.UC_SUCCESS:
                // A failed signature check still yields decrypted data, so it is treated like
                // success and the caller gets both the data and this code.
                case (int)UniCryptErrorCodes.UC_CONTEXT_ERR_VERIFICATION_FAILED:
                    OutBuf = new byte[len];
                    ret = TranslateError(UCLDUA1_Decrypt(InBuf, InBuf.Length, SKBuf == null ? subjectKeyIdentifier : SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, certBuf, certBuf == null ? 0 : certBuf.Length, OutBuf, ref len));
                    switch (ret)
                    {
                        case (int)UniCryptErrorCodes.UC_SUCCESS:
                        case (int)UniCryptErrorCodes.UC_CONTEXT_ERR_VERIFICATION_FAILED:
                            if (OutBuf.Length != len)
                                Array.Resize(ref OutBuf, len);
                            return ret;
                        default:
                            OutBuf = null;
                            TraceErrorMessage(ret, senderCertBuf);
                            return ret;
                    }
                default:
                    OutBuf = null;
                    TraceErrorMessage(ret, senderCertBuf);
                    return ret;
            }
        }

        /// <summary>
        /// Получить сертификат, в котором зашифрован текст
        /// </summary>
        /// <param name="buf">Крипто-контвертк</param>
        /// <param name="cryptCert">Сертификат</param>
        /// <returns>ProcessError-="USC_S_OK", если ошибки отсутствуют</returns>
        public static int GetCryptCert(ref byte[] buf, out byte[] cryptCert)
        {
            // Expects the layout written by AddCertCrypt: marker, 4-byte length, certificate,
            // payload.
            if (Buffer_GetType(buf) != USCBuffType.BUF_USC_CERTCRYPT)
            {
                cryptCert = null;
                return (int)UniCryptErrorCodes.UC_CERT_VERIFY_ERROR;
            }
            var bufSize = buf.Length;
            // The marker is taken to be 10 bytes long; k = 14 is where the certificate starts.
            const int certCryptPrefixLength = 10;
            const int k = certCryptPrefixLength + sizeof(int);
            if (k > bufSize)
            {
                cryptCert = null;
                return (int)UniCryptErrorCodes.UC_WRONG_BUFFER_SIZE;
            }
            var certSize = BitConverter.ToInt32(buf, certCryptPrefixLength);
            // A negative or oversized length from a damaged buffer is rejected before any copy.
            if (certSize < 0 || certSize + k > bufSize)
            {
                cryptCert = null;
                return (int)UniCryptErrorCodes.UC_WRONG_BUFFER_SIZE;
            }
            cryptCert = new byte[certSize];
            Buffer.BlockCopy(buf, k, cryptCert, 0, certSize);

            // Removes the prefix and certificate from buf in place. Example: a 6214-byte buffer
            // with a 1200-byte certificate becomes 6214 - 1200 - 14 = 5000 bytes.
            bufSize = bufSize - certSize - k;
            Buffer.BlockCopy(buf, certSize + k, buf, 0, bufSize);
            Array.Resize(ref buf, bufSize);
            return (int)UniCryptErrorCodes.UC_SUCCESS;
        }

        /// <summary>
        /// Получить информацию о получателях данных (в том числе сертификатах)
        /// </summary>
        /// <param name="inBuf">Зашифрованный буфер</param>
        /// <param name="infoLst">Массив сертификатов с информацией о получателях</param>
        public static int GetCryptInfo(byte[] inBuf, out List<UACertInfo> infoLst)
        {
            infoLst = new List<UACertInfo>();

            // The multi-recipient format is tried first; the single-recipient enumeration below is
            // the fallback when it reports failure.
            if (GetMultiCryptInfo(_NmrDefaultCryptLib, inBuf, out infoLst))
            {
                return (int)UniCryptErrorCodes.UC_SUCCESS;
            }

            var len = 0; // size of buffer
            UAExtCertInfo[] certInfo = null; // buffer itself
            var ret = _UCLD.UCLD_Crypt_EnumRecipients(_UniLib, inBuf, inBuf.Length, certInfo, ref len);
            if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                return ret;
            }

            // Here len is the number of entries, not a byte count.
            certInfo = new UAExtCertInfo[len];
            ret = _UCLD.UCLD_Crypt_EnumRecipients(_UniLib, inBuf, inBuf.Length, certInfo, ref len);
            if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                return ret;
            }

            for (var i = 0; i < len; i++)
            {
                var ci = new UACertInfo();
                var item = certInfo[i];
                ci.IssuerSN = item.issuerID;
                // Subject key identifiers are passed through TrimPublicKeyId so they match the
                // form used elsewhere.
                ci.Serial = TrimPublicKeyId(item.subjectKeyIdentifier);
                ci.SN = item.serialNumber;

                infoLst.Add(ci);
            }

            return ret;
        }

        /// <summary>
        /// A 64-character identifier is cut to its first 63 characters; any other length is
        /// returned as is, and null stays null.
        /// </summary>
        public static string TrimPublicKeyId(string key)
        {
            if (key == null)
            {
                return null;
            }

            if (key.Length == 64)
            {
                return key.Substring(0, 63);
            }

            return key;
        }

        /// <summary>
        /// Returns false (treated as "no recipients found") on any error or when there are no
        /// recipients; the Nmr argument is overwritten and not used.
        /// </summary>
        private static bool GetMultiCryptInfo(int Nmr, byte[] inBuf, out List<UACertInfo> retLst)
        {
            int ret;
            int len = 0;

            retLst = new List<UACertInfo>();
            var certInfoLst = new List<UAExtCertInfo>();
            Nmr = _NmrDefaultCryptLib; // Номер библиотеки для шифрования
            if (Buffer_GetType(inBuf) == USCBuffType.BUF_CADES_CRYPT)
            {
                // get multicrypt certs list (len)
                ret = UCLCTX_EnumerateRecipients(inBuf, inBuf.Length, null, ref len);
                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS || // получить count 
                    len < 1) // нет элементов
                {
                    return false; // clear text
                }
                var extCerts = new UAExtCertInfo[len];
                ret = UCLCTX_EnumerateRecipients(inBuf, inBuf.Length, extCerts, ref len);
                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS ||// получить значение
                    len < 1) // нет элементов
                {
                    return false; // clear text
                }

                certInfoLst.AddRange(extCerts);
            }
            else
            {
                // get multicrypt certs list (len)
                ret = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, null, ref len);
                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS || //  получить count 
                    len < 1) // нет элементов
                {
                    return false; // clear text
                }

                // Three passes: count records, read each record's data length, then fill buffers
                // allocated to those lengths.
                var lRecord = new UARecord[len];
                for (var i = 0; i < len; i++)
                {
                    lRecord[i] = new UARecord();
                }

                // The result of this pass is not checked; the next call's result decides.
                ret = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, lRecord, ref len);
                var allocated = new List<IntPtr>();
                for (var i = 0; i < len; i++)
                {
                    var ptr = Marshal.AllocHGlobal(lRecord[i].datalen);
                    lRecord[i].data = ptr;
                    allocated.Add(ptr);
                }

                ret = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, lRecord, ref len);
                if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
                {
                    foreach (var certRecord in lRecord)
                    {
                        UAExtCertInfo cInfo;
                        var cert = new byte[certRecord.datalen];
                        Marshal.Copy(certRecord.data, cert, 0, certRecord.datalen);

                        // Certificates the library cannot parse are skipped, so the list can be
                        // shorter than the recipient count.
                        if (UCL_Cert_GetExtStructB(cert, out cInfo) == (int)UniCryptErrorCodes.UC_SUCCESS)
                        {
                            certInfoLst.Add(cInfo);
                        }
                    }
                }

                // All unmanaged buffers are released before the result is checked, on both success
                // and failure.
                foreach (var ptr in allocated)
                {
                    Marshal.FreeHGlobal(ptr);
                }

                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
                {
                    return false; // clear text
                }
            }

            foreach (var item in certInfoLst)
            {
                var ci = new UACertInfo { IssuerSN = item.issuerID, Serial = TrimPublicKeyId(item.subjectKeyIdentifier), SN = item.serialNumber };
                retLst.Add(ci);
            }

            return true;
        }

        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="token">Идентификатор токена</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <param name="pwd">Пароль доступа к токену</param>
        /// <param name="flushDonlesCache">Сброс кэша токенов</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd, bool flushDonlesCache)
        {
            // token must not be null: it is dereferenced right after the log call.
            LogTrace(() => token?.ToString(), "CheckSKMatchCert");
            if (token.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                Dongles_AesEncryptPassword(srvTokens, pwd, out var encryptPass, out var pass_iv);
                return srvTokens.CheckSKMatchCert(token, CertBuf, null, encryptPass, pass_iv, flushDonlesCache);
            }
            var connectKeyTag = 0;
            if (Dongles_UseConnectKey(token))
            {
                var ret = Dongles_ConnectKey(token, pwd, out connectKeyTag);
                if (ret != 0)
                {
                    return ret;
                }
            }
            int ret2;
            try
            {
                // Passing null as the key with connectKeyTag makes the check use the key connected
                // on the token.
                ret2 = LogIfError(UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, null, connectKeyTag, pwd), "CheckSKMatchCert");
            }
            finally
            {
                if (Dongles_UseConnectKey(token))
                {
                    Dongles_DisconnectKey(connectKeyTag);
                }
            }

            return ret2;
        }

        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="SKBuf">Буфер, содержащий секретный ключ долговременного ключа</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <param name="Pwd">пароль ключаl</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf, string Pwd)
        {
            // A match of the key pair alone is not trusted: a test signature over a fixed 10-byte
            // sample must also succeed.
            var ret = UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, SKBuf, SKBuf.Length, Pwd);
            if (ret == (int)UniCryptErrorCodes.UC_SUCCESS)
            {
                byte[] SignBuf;
                ret = MakeSign(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 }, out SignBuf, SKBuf, CertBuf, Pwd,
                    false, 0, null, false, true, PrgInteropMode.Prg1C, false, false);
                if (ret != (int)UniCryptErrorCodes.UC_SUCCESS)
                {
                    // Any signing failure, whatever its code, is reported as a wrong secret key.
                    ret = (int)UniCryptErrorCodes.UC_WRONG_SECRET_KEY;
                }
            }
            return ret;
        }

        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="token">Идентификатор токена</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <param name="pwd">Пароль доступа к токену</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd)
        {
            return CheckSKMatchCert(token, CertBuf, pwd, false);
        }


        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="SKBuf">Буфер, содержащий секретный ключ долговременного ключа</param>
        /// <param name="token">Идентификатор токена</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <param name="Pwd">пароль ключа</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd)
        {
            CheckSkDonglePair(SKBuf, token);
            if (token != null)
            {
                return CheckSKMatchCert(token, CertBuf, Pwd);
            }

            return CheckSKMatchCert(SKBuf, CertBuf, Pwd);
        }

        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="SKBuf">Буфер, содержащий секретный ключ долговременного ключа</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf)
        {
            // Checks with an empty password and skips the test signature done by the
            // three-argument overload.
            return UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, SKBuf, SKBuf.Length, String.Empty);
        }

        /// <summary>
        /// Проверить соответствие пары «secret key – certificate»
        /// </summary>
        /// <param name="token">Идентификатор токена</param>
        /// <param name="CertBuf">Буфер, содержащий сертификат подписи долговременного ключа</param>
        /// <returns></returns>
        public static int CheckSKMatchCert(UADongleId token, byte[] CertBuf)
        {
            return CheckSKMatchCert(token, CertBuf, null);
        }

        #endregion

        #region Доверенные корневые сертификаты

        public static bool InitRootCertificates()
        {
            // Double-checked loading: the unlocked check is a shortcut, the check under the lock
            // keeps two threads from loading the file twice.
            if (rootCertificates.Count > 0)
            {
                return true;
            }

            lock (rootCertificates)
            {
                if (rootCertificates.Count > 0)
                {
                    return true;
                }

                var fullPath = Path.Combine(Cfg.App.DataPath, LISTROOTCERTIFICATESFILENAME);

                try
                {
                    // A missing list file is not an error; the method returns true with no
                    // certificates loaded, and the next call tries again because the dictionary is
                    // still empty.
                    if (File.Exists(fullPath))
                    {
                        var xDoc = new XmlDocument();
                        XmlUtils.Load(xDoc, fullPath);

                        var root = xDoc.SelectSingleNode("certificates");
                        if (root != null && root.HasChildNodes)
                        {
                            foreach (XmlNode node in root)
                            {
                                // Entries without both acsknmr and filename are skipped; relative
                                // file names are resolved against the data path.
                                if (node.Attributes == null || node.Attributes["acsknmr"] == null || node.Attributes["filename"] == null)
                                {
                                    continue;
                                }

                                var acsknmr = node.Attributes["acsknmr"].Value;
                                var filename = node.Attributes["filename"].Value;
                                string certfileName;
                                if (Path.IsPathRooted(filename))
                                {
                                    certfileName = filename;
                                }
                                else
                                {
                                    certfileName = Path.Combine(Cfg.App.DataPath, filename);
                                }

                                // Missing certificate files are skipped silently; several files
                                // may be listed under the same acsknmr.
                                if (File.Exists(certfileName))
                                {
                                    if (!rootCertificates.ContainsKey(acsknmr))
                                    {
                                        rootCertificates.Add(acsknmr, new List<byte[]>());
                                    }

                                    rootCertificates[acsknmr].Add(File.ReadAllBytes(certfileName));
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure drops everything loaded so far, so the dictionary is never left
                    // half filled and a later call retries.
                    rootCertificates.Clear();
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Время и urlProxy

        private static string GetProxySettings()
        {
            var crtParams = ServiceLocator.Get<ICrtParams>();
            int proxyType = 0;
            string url = string.Empty;
            int port = 0;

            string res; 
            if (crtParams.GetCrtParam(0, "ProxyType", out res) && Int32.TryParse(res, out proxyType) &&
                proxyType == 2) // Указать адрес и порт
            {
                string str;
                if (crtParams.GetCrtParam(0, "ProxyAddress", out str))
                {
                    url = str.Trim();
                }

                if (crtParams.GetCrtParam(0, "ProxyPort", out str))
                {
                    // An unparsable port leaves port at 0, which drops the ":port" part.
                    Int32.TryParse(str, out port);
                }
            }

            string ret = string.Empty;
            if (url != string.Empty)
            {
                ret = ",proxy=" + url + (port == 0 ? "" : (":" + port));
            }

            return ret;
        }

        #endregion
    }
}
