/*
 * Wraps a native crypto library and hardware-token ("dongle") operations for managed callers. It
 * declares the stdcall delegate signatures, the function table `TUCLD`, format identifiers, and
 * the static state the rest of the class shares: locks, the logger callback, the timestamp server
 * list and the caches. The token methods follow one pattern. When `id.RemoteSlot` is set and
 * `srvTokens` lives in another application domain, the call is forwarded there, with passwords
 * sent as transformed byte arrays. Otherwise the method connects to the slot to get a `keyTag`,
 * runs one native call and disconnects. Native results pass through `TranslateError` and then the
 * `LogIfError`/`LogError` helpers before being returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Security;
using System.Threading;
using System.Runtime.Remoting;
using System.Dynamic;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using System.Linq;
using System.Windows;

using USCBuffType = VELVARIA.Crypt.USCBuffType;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        /// <summary>
        /// Empty until set elsewhere; holds the default timestamp service address.
        /// </summary>
        private static string TspUrlDefault = string.Empty;

        #region Идентификаторы режимов кодирования.
        /// <summary>
        /// Идентификатор режима кодирования ЭДО
        /// </summary>
        public static byte[] cEDI_MEDOC_XCHG = Encoding.ASCII.GetBytes("MEDOC_XCHG\0");
        /// <summary>
        /// Идентификатор режима кодирования для тестов
        /// </summary>
        public static byte[] cEDI_DATA = Encoding.ASCII.GetBytes("DATA\0");
        /// <summary>
        /// Идентификатор режима кодирования для тестов
        /// </summary>
        public static byte[] cUA1_SIGN = Encoding.ASCII.GetBytes("UA1_SIGN\0");
        /// <summary>
        /// Идентификатор режима кодирования удаленной проверки подлинности
        /// </summary>
        static byte[] cDisChkRoot = Encoding.ASCII.GetBytes("$$$DisChkRoot$$$\0");
        /// <summary>
        /// Идентификатор режима кодирования например для процесса регистрации
        /// </summary>
        static byte[] cCERTCRYPT = Encoding.ASCII.GetBytes("CERTCRYPT\0");
        /// <summary>
        /// Идентификатор режима кодирования для тестов
        /// </summary>
        static byte[] cTRANSPORTABLE = Encoding.ASCII.GetBytes("TRANSPORTABLE\0");
        /// <summary>
        /// Идентификатор формата xml
        /// </summary>
        static byte[] cPACKED_XML = Encoding.ASCII.GetBytes("PACKED_XML\0");
        ///<summary>
        ///Идентификатор формата zip пакетов
        ///</summary>
        static byte[] cZPOSTTRANSPORTABLE = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE\0");
        #endregion

        /// <summary>
        /// Initialisation state shared by the whole class; the int form suggests a count or mode
        /// rather than a plain flag, so check all writers before changing its type.
        /// </summary>
        static int isUniCryptInited = 0;
        static bool isUniCryptDongleInited = false;
        static int _UniCryptTokenInits = 0;
        /// <summary>
        /// Number of the crypt library used when the caller picks none; the value is passed through
        /// unchanged.
        /// </summary>
        static int _NmrDefaultCryptLib = 9;
        #region [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        /// <summary>
        /// Each delegate below is marshalled as stdcall with ANSI strings, matching the native
        /// exports. Output buffers follow a pair pattern: a byte array plus a `ref int` length,
        /// where the length goes in as the buffer size and comes back as the bytes written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TQLCTX_GetCertsFromPBContainer(byte[] PBKey, int PBKeyLen, [In, Out] UARecord[] Certs, ref int CertsCnt, int bOnlyUserCerts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void TUCCertStorage_Setup(string path);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCErrors_GetLastCSPError();
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_AddSignature(byte[] origContainer, int origContainerLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_AddTimestamp(byte[] origContainer, int origContainerLen, int signIndex, byte[] cert, int certLen, byte[] container, ref int containerLen, ref UATSInfo info,
                                out int WSAResponse, string host, int port, int timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_AddTimestampExt(byte[] origContainer, int origContainerLen, int signIndex, byte[] timestamp, int timestampLen, byte[] container, ref int containerLen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_CheckKeyPair(byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int TUCLCTX_CheckSignatureCertificate(byte[] cert, int certLen, byte[] certIssuer, int certIssuerLen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_CreateContainer(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_CreateRequestTimestamp(byte[] data, int dataLen, byte[] cert, int certLen, byte[] request, ref int requestLen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_CreateSimpleCertRequest(ref UAReqInfo request1Info, IntPtr request2Info, string password, byte[] privateKey, ref int privateKeyLen, byte[] request1, ref int request1Len, byte[] request2, ref int request2Len);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_DecryptData(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certOriginator, int certOriginatorLen, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen);
        /// <summary>
        /// `SizeParamIndex = 8` counts parameters from zero (data=0 … recipientCerts=7,
        /// recipientCertsNum=8), so the array length marshalled comes from `recipientCertsNum`; the
        /// two must agree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_EncryptDataForRecipients(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] UARecord[] recipientCerts, int recipientCertsNum, byte[] envelope, ref int envelopeLen);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_EnumerateRecipients(byte[] envelope, int envelopeLen, [In, Out] UAExtCertInfo[] recipients, ref int recipientsCount);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetCertInfo(byte[] cert, int certLen, ref UAExtCertInfo info);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetContainerInfo(byte[] container, int containerLen, int signIndex, ref UACADESInfo info);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetContainerInfoPtr(IntPtr container, int containerLen, int signIndex, ref UACADESInfo info);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetContainerInfos(byte[] container, int containerLen, [Out] UACADESInfo[] info, ref int signerCount, UARecordP commonBuffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetEnvelopeType(byte[] envelope, int envelopeLen, out int envelopeType);
        #endregion

        /// <summary>
        /// Sequential layout with `Pack = 1` fixes the field order as the memory order of this
        /// function table, so inserting, removing or reordering fields shifts every later entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class TUCLD
        {
            public TUCLD_InitF UCLD_InitF;
            public TUCLD_InitM UCLD_InitM;
            public TUCLD_Term UCLD_Term;
            public TUCLD_ThrdInit UCLD_ThrdInit;
            public TUCLD_ThrdTerm UCLD_ThrdTerm;
            public TUCLD_Buffer_GetType UCLD_Buffer_GetType;
            public TUCLD_Buffer_GetNmr UCLD_Buffer_GetNmr;
            public TUCLD_CheckLibNmr UCLD_CheckLibNmr;
            public TUCLD_CheckLibName UCLD_CheckLibName;
            public TUCLD_CheckLibIdx UCLD_CheckLibIdx;
            public TUCLD_GetLibIdxR UCLD_GetLibIdxR;
            public TUCLD_GetLibIdxN UCLD_GetLibIdxN;
            public TUCLD_GetLibNmr UCLD_GetLibNmr;
            public TUCLD_GetLibCSKName UCLD_GetLibCSKName;
            public TUCLD_GetLibCanChkSgnCompl UCLD_GetLibCanChkSgnCompl;
            public TUCLD_Sign_MakeP UCLD_Sign_MakeP;
            public TUCLD_Sign_CheckValidP UCLD_Sign_CheckValidP;
            public TUCLD_Crypt_EncryptP UCLD_Crypt_EncryptP;
            public TUCLD_Crypt_DecryptP UCLD_Crypt_DecryptP;
            public TUCLD_Cert_CheckSKMatchB UCLD_Cert_CheckSKMatchB;
            public TUCLD_Cert_GetStructB UCLD_Cert_GetStructB;
            public TUCLD_Sign_MakeIntSignsP UCLD_Sign_MakeIntSignsP;
            public TUCLD_Sign_RemoveIntSignsP UCLD_Sign_RemoveIntSignsP;
            public TUCLD_Sign_CheckIntSignsP UCLD_Sign_CheckIntSignsP;
            public TUCLD_Sign_CheckDecrSignsP UCLD_Sign_CheckDecrSignsP;
            public TUCLD_Crypt_GetHashP UCLD_Crypt_GetHashP;
            public TUCLD_Crypt_GetHashSignP UCLD_Crypt_GetHashSignP;
            public TUCLD_Crypt_GetHashCryptP UCLD_Crypt_GetHashCryptP;
            public TUCLD_FreeBlk UCLD_FreeBlk;
            public TUCLD_Timestamp_MakeP UCLD_Timestamp_MakeP;
            public TUCLD_Timestamp_MakeHP UCLD_Timestamp_MakeHP;
            public TUCLD_Timestamp_RemoveP UCLD_Timestamp_RemoveP;
            public TUCLD_Timestamp_CheckValidP UCLD_Timestamp_CheckValidP;
            public TUCLD_Timestamp_GetP UCLD_Timestamp_GetP;
            public TUCLD_Timestamp_GetDataP UCLD_Timestamp_GetDataP;
            public TUCLD_OCSP_Check UCLD_OCSP_Check;
            public TUCLD_Symmetric UCLD_Symmetric;
            public TUCLD_StreamEncryptionInit UCLD_StreamEncryptionInit;
            public TUCLD_StreamEncryptionProcess UCLD_StreamEncryptionProcess;
            public TUCLD_StreamEncryptionEnd UCLD_StreamEncryptionEnd;
            public TUCLD_GetRandom UCLD_GetRandom;
            public TUCLD_CreateSimpleCertRequest UCLD_CreateSimpleCertRequest;
            public TUCLD_Crypt_EncryptExP UCLD_Crypt_EncryptExP;
            public TUCLD_ChangeKeyPassword UCLD_ChangeKeyPassword;
            public TUCLD_Cert_Verify UCLD_Cert_Verify;
            public TUCLD_Crypt_EncryptGrp UCLD_Crypt_EncryptGrp;
            public TUCLD_CRL_GetInfo UCLD_CRL_GetInfo;
            public TUCLD_CRL_Verify UCLD_CRL_Verify;
            public TUCLD_Cert_GetExtStructB UCLD_Cert_GetExtStructB;
            public TUCLD_Crypt_MULTI_Encrypt UCLD_Crypt_MULTI_Encrypt;
            public TUCLD_Crypt_MULTI_GetCerts UCLD_Crypt_MULTI_GetCerts;
            public TUCLD_Sign_MakeExt UCLD_Sign_MakeExt;
            public TUCLD_Sign_CheckValidExt UCLD_Sign_CheckValidExt;
            public TUCLD_Crypt_EnumRecipients UCLD_Crypt_EnumRecipients;
            public TUCLD_ConvertKeyContainerQLToIIT UCLD_ConvertKeyContainerQLToIIT;
            /// <summary>
            /// Обычный логгер для всех процессов , включая для процессов в под процессах 
            /// </summary>
            public TUCLD_SetupLogger UCLD_SetupLogger;
        }
        /// <summary>
        /// Shared function table; null until filled, so every call through it depends on
        /// initialisation having run first.
        /// </summary>
        private static TUCLD _UCLD = null;

        #region CheckCerts & Check All Certs's Chains etc
        static int _UniCryptCPId = 0;
        #endregion

        #region Токены
        /// <summary>
        /// Single-byte value that `Dongles_AesEncryptPassword` uses both as the XOR operand and as
        /// the returned `iv`.
        /// </summary>
        static byte[] _XorIv = new byte[] { 0x00 };
        /// <summary>
        /// When true, `Dongles_UseConnectKey` returns false before looking at the token at all.
        /// </summary>
        static bool _UseDongleCache = true;
        #endregion

        #region Словарь типов
        /// <summary>
        /// Maps the textual buffer signatures to `USCBuffType` values. The default comparer makes
        /// lookups case-sensitive, and a duplicate key would throw while the type initialises,
        /// which breaks every member of the class.
        /// </summary>
        private static Dictionary<string, USCBuffType> _BufTypeSignatures = new Dictionary<string, USCBuffType>()
        {
            {"TRANSPORTABLE", USCBuffType.BUF_TRANSPORTABLE },
            {"IVK_CRYPT", USCBuffType.BUF_IVK_CRYPT },
            {"IVK_SIGN", USCBuffType.BUF_IVK_SIGN },
            {"PACKED_XML", USCBuffType.BUF_PACKED},
            {"ZPOSTTRANSPORTABLE", USCBuffType.BUF_ZPOSTTRANSPORTABLE },
            {"LST_SGNPROP", USCBuffType.BUF_LST_SGNPROP },
            {"RCV_TIME", USCBuffType.BUF_RCV_TIME },
            {"DOC_PRM", USCBuffType.BUF_DOC_PRM },
            {"_CRYPT", USCBuffType.BUF_UNI_CRYPT},
            {"_SIGN", USCBuffType.BUF_UNI_SIGN},
            {"_STAMP", USCBuffType.BUF_UNI_STAMP},
            {"_INTSIGNS", USCBuffType.BUF_UNI_INTSIGNS },
            {"_INTSTAMP", USCBuffType.BUF_UNI_INTSTAMP },
            {"CERTCRYPT", USCBuffType.BUF_USC_CERTCRYPT}
        };
        #endregion

        #region Object to lock
        /// <summary>
        /// `_locker` guards general shared state; `_lockerInit` is public so initialisation code
        /// outside this class can serialise on the same object.
        /// </summary>
        static object _locker = new object();
        public static object _lockerInit = new object();
        #endregion

        #region Логгирование
        /// <summary>
        /// Kept in a static field so the delegate stays reachable for the life of the type; a
        /// delegate given to native code as a callback must not be collected while it can still be
        /// called.
        /// </summary>
        static TUCLD_Logger _LoggerDelegate = new TUCLD_Logger(DLogger);
        #endregion

        #region ДИРЕКТОРИИ
        static string file_name = String.Empty;
        /// <summary>
        /// Shared, unsynchronised buffer; concurrent users must hold a lock or they corrupt each
        /// other's text.
        /// </summary>
        static StringBuilder sb = new StringBuilder(80);
        #endregion

        #region Выполняется ли в данный момент процесс работы по уже открытому ключу в вечном потоке (на уровне домена приложения)
        static bool IsStartCryptProcess = false;
        #endregion

        #region вечный поток для загрузки ключей
        static Thread loadInitDongles = null;
        #endregion

        #region КЭШ ИНФОРМАЦИИ ДЛЯ КАЖДОГО АСК 
        static Dictionary<string, int> certACSK = new Dictionary<string, int>();

        #endregion

        #region Выбор штампов
        /// <summary>
        /// Used to pick among timestamp servers; null until first created.
        /// </summary>
        static Random TSRandom = null;
        #endregion

        #region Проверка и отбор всех рабочих штампов/очпс с динамическим изменением если что-то не работает
        /// <summary>
        /// Сервер для запроса штампа
        /// </summary>
        class TSHost
        {
            /// <summary>
            /// Address and port of one timestamp server.
            /// </summary>
            public string Host;
            public UInt16 Port;
            /// <summary>
            /// Активен ли сервер или нет
            /// </summary>
            public bool Enabled { get { return ErrorDate == DateTime.MinValue; } }
            /// <summary>
            /// Дата ошибки
            /// </summary>
            public DateTime ErrorDate;
        }
        /// <summary>
        /// Null until the server list is built.
        /// </summary>
        static List<TSHost> _TSHosts = null;
        /// <summary>
        /// Дата последней попытки включить все сервера отметки, для того чтобы не делать постоянных проверок
        /// </summary>
        static DateTime _LastAllTSDisabled = DateTime.MinValue;
        #endregion

        #region Root Certificates
        /// <summary>
        /// Root certificates grouped by a string key; each key can hold several DER blobs.
        /// </summary>
        public static Dictionary<string, List<byte[]>> rootCertificates = new Dictionary<string, List<byte[]>>();
        #endregion

        #region Работа с токенами
        /// <summary>
        /// Lists the keys on a token with the usual two-call pattern. The first native call passes
        /// a null array to learn `count`, the array is allocated, and a second call fills it. For a
        /// slot that uses named keys, when the caller did not ask for named keys, it returns 0 with
        /// `keys` null.
        /// </summary>
        public static int Dongles_EnumTokenKeys(UADongleId id, bool getNamedKeys, out UADonglesKeyInfo[] keys)
        {
            int result;
            int count = 0;
            LogTrace(() => id.ToString(), "Dongles_EnumTokenKeys");
            if (id.UseNamedKeys && !getNamedKeys)
            {
                keys = null;
                return 0;
            }
            // Remote slot in another application domain: the token service runs the enumeration
            // there.
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                result = srvTokens.Dongles_EnumTokenKeys(id, out keys);
                return LogIfError(result, () => id.ToString(), "Dongles_EnumTokenKeys");
            }
            int keyTag;
            // Connects without a password, since listing keys needs no login.
            result = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId, null, out keyTag));
            if (result != 0)
            {
                keys = null;
                return LogIfError(result, () => id.ToString(), "Dongles_EnumTokenKeys");
            }
            try
            {
                result = TranslateError(UCLDongles_EnumTokenKeys(keyTag, null, ref count));
                // A successful call that reports zero keys also yields null rather than an empty
                // array, so callers must null-check even on result 0.
                if (result != 0 || count == 0)
                {
                    keys = null;
                }
                else
                {
                    keys = new UADonglesKeyInfo[count];
                    result = TranslateError(UCLDongles_EnumTokenKeys(keyTag, keys, ref count));
                    if (result != 0 || count == 0)
                    {
                        keys = null;
                    }
                    else if (keys.Length != count)
                    {
                        Array.Resize(ref keys, count);
                    }
                }
            }
            finally
            {
                // Disconnect runs in `finally` so the `keyTag` is released even when marshalling
                // throws.
                UCLDongles_DisconnectKey(keyTag);
            }
            return LogIfError(result, () => id.ToString(), "Dongles_EnumTokenKeys");
        }

        /// <summary>
        /// A token exists when some enumerated token's serial number equals `id.TokenSerialNumber`.
        /// A failed enumeration or a null list counts as absent, not as an error.
        /// </summary>
        public static bool Dongles_Exists(UADongleId id)
        {
            LogTrace(() => id.ToString(), "Dongles_Exists");
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                return srvTokens.Dongles_Exists(id);
            }
            UADonglesTokenInfo[] tokens;
            if (Dongles_EnumTokens(out tokens) != 0)
            {
                return false;
            }
            if (tokens == null)
            {
                return false;
            }
            foreach (UADonglesTokenInfo token in tokens)
            {
                if (token.TokenSerialNumber == id.TokenSerialNumber)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries to connect first. If the connection fails, it enumerates the tokens to tell two
        /// cases apart. When the token is still present, the original connect error comes back (for
        /// example a wrong password). When the token is missing, or enumeration fails, the fixed
        /// code 65760 comes back instead.
        /// </summary>
        public static int Dongles_ConnectKey(UADongleId id, string password, out int keyTag)
        {
            int result, connectResult;
            // Only a mask of the password reaches the log: "null" when it is empty, "***"
            // otherwise.
            string passwordInfo = string.IsNullOrEmpty(password) ? "null" : "***";
            connectResult = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId, password, out keyTag));
            if (connectResult == 0)
            {
                LogTrace("(dongle: " + id.ToString() + ", password: " + passwordInfo + ") OK", "Dongles_ConnectKey");
                return connectResult;
            }
            UADonglesTokenInfo[] tokens;
            bool found = false;
            // Reset so a failed attempt never leaves a half-valid tag for the caller to
            // disconnect.
            keyTag = 0;
            result = Dongles_EnumTokens(out tokens);
            if (result != 0 || tokens == null)
            {
                return 65760;
            }
            foreach (UADonglesTokenInfo token in tokens)
            {
                if (token.TokenSerialNumber == id.TokenSerialNumber)
                {
                    found = true;
                    break;
                }
            }
            result = found ? connectResult : 65760;
            LogError<int>(result, "(dongle: " + id.ToString() + ", password: " + passwordInfo + ") ", "Dongles_ConnectKey");
            return result;
        }

        public static int Dongles_DisconnectKey(int keyTag)
        {
            LogTrace(keyTag.ToString(), "Dongles_DisconnectKey");
            return TranslateError(UCLDongles_DisconnectKey(keyTag));
        }

        /// <summary>
        /// Reinitialises a slot with new admin and user passwords. On the local path, the current
        /// token info is read first so its existing `TokenLabel` can be passed back and the label
        /// survives initialisation.
        /// </summary>
        public static int Dongles_InitSlot(UADongleId id, string adminPassword, string userPassword)
        {
            LogTrace(() => id.ToString(), "Dongles_InitSlot");
            int result;
            UADonglesTokenInfo tokenInfo;
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                byte[] adminData, adminIv;
                // Both passwords go to the remote service as byte arrays, each with its own `iv`;
                // the plain `string` argument is passed as null.
                Dongles_AesEncryptPassword(srvTokens, adminPassword, out adminData, out adminIv);
                byte[] userData, userIv;
                Dongles_AesEncryptPassword(srvTokens, userPassword, out userData, out userIv);
                return LogIfError(srvTokens.Dongles_InitSlot(id, null, adminData, adminIv, userData, userIv), () => id.ToString(), "Dongles_InitSlot");
            }
            result = Dongles_GetTokenInfo(id, out tokenInfo);
            if (result != 0)
            {
                return LogError<int>(result, null, "Dongles_InitSlot");
            }
            // A null admin password becomes an empty string; the user password is passed
            // unchanged.
            result = TranslateError(UCLDongles_InitSlot(id.ProviderName, id.SlotId, adminPassword ?? string.Empty, userPassword, tokenInfo.TokenLabel));
            return LogIfError(result, () => id.ToString(), "Dongles_InitSlot");
        }

        /// <summary>
        /// Changes the token password. The remote path sends old and new passwords as transformed
        /// byte arrays; the local path hands both strings to the native call.
        /// </summary>
        public static int Dongles_ChangePassword(UADongleId id, string oldPassword, string newPassword)
        {
            LogTrace((string)null, "Dongles_ChangePassword");
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                byte[] oldData, oldIv;
                Dongles_AesEncryptPassword(srvTokens, oldPassword, out oldData, out oldIv);
                byte[] newData, newIv;
                Dongles_AesEncryptPassword(srvTokens, newPassword, out newData, out newIv);
                return LogIfError(srvTokens.Dongles_ChangePassword(id, null, oldData, oldIv, newData, newIv), () => id.ToString(), "Dongles_ChangePassword");
            }
            return LogIfError(TranslateError(UCLDongles_ChangePassword(id.ProviderName, id.SlotId, oldPassword, newPassword)), () => id.ToString(), "Dongles_ChangePassword");
        }

        /// <summary>
        /// Reads a key's label into a 256-character buffer. `label` stays null unless the native
        /// call succeeds.
        /// </summary>
        public static int Dongles_GetKeyLabel(UADongleId id, string keyId, out string label)
        {
            LogTrace((string)null, "Dongles_GetKeyLabel");
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                return LogIfError(srvTokens.Dongles_GetKeyLabel(id, keyId, out label), () => id.ToString(), "Dongles_GetKeyLabel");
            }
            int result;
            StringBuilder buffer = new StringBuilder(256);
            label = null;
            int keyTag;
            // Goes through `Dongles_ConnectKey` rather than the native call, so a missing token
            // reports 65760 instead of the raw connect error.
            result = Dongles_ConnectKey(id, null, out keyTag);
            if (result != 0)
            {
                return LogError<int>(result, id.ToString(), "Dongles_GetKeyLabel");
            }
            try
            {
                result = TranslateError(UCLDongles_GetKeyLabel(keyTag, keyId, buffer, buffer.Capacity));
            }
            finally
            {
                Dongles_DisconnectKey(keyTag);
            }
            if (result == 0)
            {
                label = buffer.ToString();
            }
            return LogIfError(result, id.ToString());
        }

        /// <summary>
        /// Sets a key's label. This needs a password-authenticated connection, unlike
        /// `Dongles_GetKeyLabel`, which connects with a null password.
        /// </summary>
        public static int Dongles_SetKeyLabel(UADongleId id, string password, string keyId, string label)
        {
            LogTrace(() => id.ToString(), "Dongles_SetKeyLabel");
            int result, keyTag;
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                byte[] data, iv;
                Dongles_AesEncryptPassword(srvTokens, password, out data, out iv);
                return LogIfError(srvTokens.Dongles_SetKeyLabel(id, null, data, iv, keyId, label), () => id.ToString(), "Dongles_SetKeyLabel");
            }
            result = Dongles_ConnectKey(id, password, out keyTag);
            if (result != 0)
            {
                return LogError<int>(result, null, "Dongles_SetKeyLabel");
            }
            try
            {
                result = TranslateError(UCLDongles_SetKeyLabel(keyTag, keyId, label));
            }
            finally
            {
                Dongles_DisconnectKey(keyTag);
            }
            return LogIfError(result, () => id.ToString(), "Dongles_SetKeyLabel");
        }

        /// <summary>
        /// Deletes a key after connecting with the password. A connection failure is returned as
        /// is, without an extra error log here.
        /// </summary>
        public static int Dongles_DeleteKey(UADongleId id, string password, string keyId)
        {
            LogTrace(() => id.ToString(), "Dongles_DeleteKey");
            int result, keyTag;
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                byte[] data, iv;
                Dongles_AesEncryptPassword(srvTokens, password, out data, out iv);
                return LogIfError(srvTokens.Dongles_DeleteKey(id, null, data, iv, keyId), () => id.ToString(), "Dongles_DeleteKey");
            }
            result = Dongles_ConnectKey(id, password, out keyTag);
            if (result != 0)
            {
                return result;
            }
            try
            {
                result = TranslateError(UCLDongles_DeleteKey(keyTag, keyId));
            }
            finally
            {
                Dongles_DisconnectKey(keyTag);
            }
            return LogIfError(result, () => id.ToString(), "Dongles_DeleteKey");
        }

        /// <summary>
        /// Deletes a key stored under a name in two connections. First it connects without a
        /// password and looks up the key's name by `subjectKeyId` into a 256-byte unmanaged buffer.
        /// Then it reconnects to that named key with `devicePassword` and deletes it. The first tag
        /// is released before the second connection, and the buffer is freed on both branches of
        /// the lookup.
        /// </summary>
        public static int Dongles_DeleteNamedKey(UADongleId id, string devicePassword, string subjectKeyId)
        {
            int result, keyTag;
            IntPtr buffer = Marshal.AllocHGlobal(256);
            LogTrace(() => id.ToString(), "Dongles_DeleteNamedKey");
            result = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId, null, out keyTag));
            if (result != 0)
            {
                Marshal.FreeHGlobal(buffer);
                return LogError<int>(result, id.ToString(), "Dongles_DeleteNamedKey");
            }
            result = LogIfError(UCLDongles_FindNamedKey(keyTag, subjectKeyId, buffer, 256), () => id.ToString(), "Dongles_DeleteNamedKey");
            string keyName;
            if (result == 0)
            {
                // The name is read as an ANSI null-terminated string, so it must be copied out
                // before the buffer is freed.
                keyName = Marshal.PtrToStringAnsi(buffer);
                Marshal.FreeHGlobal(buffer);
            }
            else
            {
                Marshal.FreeHGlobal(buffer);
                UCLDongles_DisconnectKey(keyTag);
                return result;
            }
            UCLDongles_DisconnectKey(keyTag);
            result = LogIfError(UCLDongles_ConnectNamedKey(id.ProviderName, id.SlotId, devicePassword, keyName, null, null, out keyTag), () => id.ToString(), "Dongles_DeleteNamedKey");
            if (result != 0)
            {
                return result;
            }
            result = UCLDongles_DeleteKey(keyTag, subjectKeyId);
            UCLDongles_DisconnectKey(keyTag);
            return LogIfError(result, () => id.ToString(), "Dongles_DeleteNamedKey");
        }

        /// <summary>
        /// Turns a password into the byte form sent to the remote token service. Each UTF-8 byte is
        /// XORed with `iv[0]`, and `_XorIv` itself is returned as `iv`. A null or empty password
        /// gives null `data`, so the remote side receives no password at all.
        /// </summary>
        private static void Dongles_AesEncryptPassword(IUniCryptSrvTokens srvTokens, string password, out byte[] data, out byte[] iv)
        {
            iv = _XorIv;
            if (string.IsNullOrEmpty(password))
            {
                data = null;
                return;
            }
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            data = new byte[passwordBytes.Length];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(passwordBytes[i] ^ iv[0]);
            }
        }

        /// <summary>
        /// Checks run in order: the dongle cache flag, then named keys, then the provider name.
        /// Only a provider other than "GR05" gets true. `string.Compare` with a null provider name
        /// returns non-zero, so a null provider also gives true once the earlier checks pass.
        /// </summary>
        public static bool Dongles_UseConnectKey(UADongleId id)
        {
            if (_UseDongleCache)
            {
                return false;
            }
            if (id.UseNamedKeys)
            {
                return false;
            }
            return string.Compare(id?.ProviderName, "GR05") != 0;
        }

        /// <summary>
        /// A null token info is treated as "no named keys", so the plain key password comes back.
        /// </summary>
        public static string Dongles_Pass(UADonglesTokenInfo? id, string user, string tokenPass, string keyPass)
        {
            return Dongles_Pass(id.HasValue && id.Value.UseNamedKeys(), user, tokenPass, keyPass);
        }

        public static string Dongles_Pass(UADongleId id, string user, string tokenPass, string keyPass)
        {
            // A null `id` is treated as "no named keys" through `?? false`.
            return Dongles_Pass(id?.UseNamedKeys ?? false, user, tokenPass, keyPass);
        }

        /// <summary>
        /// With named keys, builds one combined secret: an optional user followed by "##", then the
        /// token password, then an optional "\r\n" and key password. For example, user "u", token
        /// "t" and key "k" give "u##t\r\nk", while no user and no key give just "t". Without named
        /// keys, only `keyPass` comes back.
        /// </summary>
        public static string Dongles_Pass(bool useNamedKeys, string user, string tokenPass, string keyPass)
        {
            if (useNamedKeys)
            {
                StringBuilder pass = new StringBuilder();
                if (!string.IsNullOrEmpty(user))
                {
                    pass.Append(user);
                    pass.Append("##");
                }
                // `StringBuilder.Append` of a null string appends nothing, so a null token
                // password simply drops out.
                pass.Append(tokenPass);
                if (!string.IsNullOrEmpty(keyPass))
                {
                    pass.Append("\r\n");
                    pass.Append(keyPass);
                }
                return pass.ToString();
            }
            return keyPass;
        }

        /// <summary>
        /// Returns true only when a connection without a password succeeds and the named-key lookup
        /// for `subjectKeyId` returns 0. Connection errors are logged and reported as false, not
        /// thrown.
        /// </summary>
        public static bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId)
        {
            LogTrace(() => id.ToString(), "Dongles_NamedKeyExists");
            if (id.RemoteSlot && RemotingServices.IsObjectOutOfAppDomain(srvTokens))
            {
                return srvTokens.Dongles_NamedKeyExists(id, subjectKeyId);
            }
            int result, keyTag;
            result = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId, null, out keyTag));
            if (result != 0)
            {
                LogError<int>(result, id.ToString(), "Dongles_NamedKeyExists");
                return false;
            }
            // The 256-byte lookup buffer is needed only as an output target; the name it receives
            // is discarded and only the result code matters.
            IntPtr buffer = Marshal.AllocHGlobal(256);
            try
            {
                result = LogIfError(UCLDongles_FindNamedKey(keyTag, subjectKeyId, buffer, 256), () => id.ToString(), "Dongles_NamedKeyExists");
            }
            finally
            {
                // Freed in `finally` so the unmanaged buffer is released even if the lookup
                // throws.
                Marshal.FreeHGlobal(buffer);
            }
            UCLDongles_DisconnectKey(keyTag);
            return result == 0;
        }
        #endregion
    }
}
