/*
 * Declares the types that the cryptography layer exchanges with native and COM code. These are
 * byte-packed structs and pointer-and-length records laid out for marshalling, COM stream
 * interfaces, and two service contracts: one for network requests to OCSP and timestamp servers,
 * and one for key tokens and the signing, encryption, decryption and certificate-request work done
 * with their keys. Most service methods return an untyped int code and deliver results through out
 * parameters; enums such as CryptErrors and CryptTokenErrors give names to code values. Token
 * calls come in pairs: Dongles_Init goes with Dongles_Term, and the keyTag from Dongles_ConnectKey
 * is what Dongles_DisconnectKey takes back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using Ninject;
using System.Security.Cryptography;
using VELVARIA.Helpers;

namespace VELVARIA.Crypt
{
    /// <summary>
    /// Two-byte version pair. Sequential layout with Pack = 1 puts major at offset 0 and minor at
    /// offset 1, so the struct marshals as exactly 2 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), Serializable]
    public struct UADonglesVersion
    {
        public byte major;
        public byte minor;
    }

    /// <summary>
    /// Bit flags for a slot, combined with |. For example, a present token in a removable device
    /// gives 0x1 | 0x2 = 0x3. RemoteSlot sits far above the low bits at 0x40000000, so test it with
    /// &amp; instead of comparing the whole value.
    /// </summary>
    [Flags]
    public enum UADonglesSlotFlags
    {
        UADonglesSlotFlags_TokenPresent = 0x00000001,
        UADonglesSlotFlags_RemovableDevice = 0x00000002,
        UADonglesSlotFlags_HwSlot = 0x00000004,
        UADonglesSlotFlags_RemoteSlot = 0x40000000,
    }

    /// <summary>
    /// Bit flags for a token's state, several set at once, so test one with (flags &amp; X) != 0.
    /// 0x10000–0x80000 report user PIN states and 0x100000–0x800000 the SO PIN states, both groups
    /// in the same order: count low, final try, locked, to be changed.
    /// </summary>
    [Flags]
    public enum UADonglesTokenFlags
    {
        UADonglesTokenFlags_Rng = 0x00000001,
        UADonglesTokenFlags_WriteProtected = 0x00000002,
        UADonglesTokenFlags_LoginRequired = 0x00000004,
        UADonglesTokenFlags_UserPinInitialized = 0x00000008,
        UADonglesTokenFlags_RestoreKeyNotNeeded = 0x00000020,
        UADonglesTokenFlags_ClockOnToken = 0x00000040,
        UADonglesTokenFlags_ProtectedAuthenticationPath = 0x00000100,
        UADonglesTokenFlags_DualCryptoOperations = 0x00000200,
        UADonglesTokenFlags_TokenInitialized = 0x00000400,
        UADonglesTokenFlags_SecondaryAuthentication = 0x00000800,
        UADonglesTokenFlags_UserPinCountLow = 0x00010000,
        UADonglesTokenFlags_UserPinFinalTry = 0x00020000,
        UADonglesTokenFlags_UserPinLocked = 0x00040000,
        UADonglesTokenFlags_UserPinToBeChanged = 0x00080000,
        UADonglesTokenFlags_SoPinCountLow = 0x00100000,
        UADonglesTokenFlags_SoPinFinalTry = 0x00200000,
        UADonglesTokenFlags_SoPinLocked = 0x00400000,
        UADonglesTokenFlags_SoPinToBeChanged = 0x00800000
    }

    #region Структуры

    /// <summary>
    /// Counterpart of UARecord that exposes the bytes as a managed array instead of a raw pointer,
    /// with datalen carrying the byte count beside it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), Serializable]
    public struct UAPRecord
    {
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
        public byte[] data;
        public int datalen;
    }

    /// <summary>
    /// Pointer-plus-length pair for a block of bytes. With Pack = 1, datalen follows data with no
    /// padding, so the struct takes 12 bytes in a 64-bit process and 8 in a 32-bit one. Reading it
    /// means copying datalen bytes starting at data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1), Serializable]
    public struct UARecord
    {
        public IntPtr data;
        public int datalen;
    }

    /// <summary>
    /// Groups one certificate record with two lists of further records. ByValArray embeds crls and
    /// ocsps inline as exactly 10 UARecord entries each, so the marshalled struct holds 1 + 10 + 10
    /// = 21 records in a row.
    /// </summary>
    public struct UACADESCompleteCertInfo
    {
        public UARecord cert;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public UARecord[] crls;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public UARecord[] ocsps;
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// Dual COM interface for reading input in pieces: Size gives the total length, and Read
    /// returns the requested bytes as an object, which is a COM VARIANT. The fixed DispIds 1 and 2
    /// let late-bound callers reach the members by id.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IInputStream
    {
        [DispId(1)]
        int Size { get; }

        [DispId(2)]
        object Read(int numOfBytes);
    }

    /// <summary>
    /// Dual COM counterpart for writing: SetSize passes a length, and Write passes numOfBytes bytes
    /// wrapped in an object. It has no DispId attributes, so its dispatch ids are assigned
    /// automatically.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IOutputStream
    {
        void SetSize(int numOfBytes);

        void Write(int numOfBytes, object data);
    }

    /// <summary>
    /// IUnknown-only COM interface bound by this fixed GUID, so native callers reach members
    /// through vtable slots in declaration order; moving a member changes which method a slot
    /// calls. Read hands back a pointer to the block through outBlock, and Seek takes an int origin
    /// and returns a long.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6E765943-E6F8-4EB2-A227-8E569922E8BE")]
    public interface IRawDataStream
    {
        int Read(out IntPtr outBlock, int offset, int count);

        long Seek(long offset, int origin);

        void Write(byte[] array, int offset, int count);

        long GetLen();
    }

    /// <summary>
    /// Requests to OCSP and timestamp servers. Every method except GetTSHosts and
    /// IsTspServerAvailable returns an int code and passes results through out or ref parameters.
    /// Several also report a separate WSA code through an extra out parameter.
    /// </summary>
    public interface IUniCryptSrvReq
    {
        /// <summary>
        /// Takes the server as host, a UInt16 port and a UInt32 timeout, whereas CTX_RequestOCSP
        /// takes an int port and an int timeout.
        /// </summary>
        int OCSP_CheckUnsigned(long userId, byte[] chkcertbuf, string host, UInt16 port, UInt32 timeout, out OcspCertInfo info);

        /// <summary>
        /// Reports the server's failure bits in pSrvResp as TTSSrvErrCdBits, where 0 means no
        /// error, alongside the int result and a WSA code. The timeout comes last, after all the
        /// outputs.
        /// </summary>
        int Timestamp_MakeP(long userId, int Nmr, byte[] pInBuf, out byte[] pOutBuf, out TTSSrvErrCdBits pSrvResp, out int pWSAResp, UInt32 pTimeout);

        /// <summary>
        /// pHost and pPort are ref parameters, so the caller supplies starting values and the
        /// implementation may overwrite them for entry Nmr.
        /// </summary>
        int GetTSPSERVERData(int Nmr, ref string pHost, ref UInt16 pPort);

        // Получить список адресов TS серверов
        System.Data.DataTable GetTSHosts();

        /// <summary>
        /// Returns the raw response bytes together with parsed response and certificate info, each
        /// through its own out parameter.
        /// </summary>
        int CTX_RequestOCSP(byte[] targetCert, out byte[] response, out CtxUaOcspBasicResponseInfo responseInfo, out CtxUaOcspCertInfo certInfo, out int WSAResponse, string host, int port, int timeout);

        /// <summary>
        /// Takes the server address and port directly instead of an Nmr entry, and returns the
        /// timestamp bytes for an already built request.
        /// </summary>
        int CTX_RequestTimestampExt(byte[] request, out byte[] timestamp, out int WSAResponse, string host, UInt16 port, int timeout);

        /// <summary>
        /// Returns a bool instead of a code, so the cause of a negative answer is not reported.
        /// </summary>
        bool IsTspServerAvailable(long userId, string host, int port);
    }


    /// <summary>
    /// Operations on key tokens and the keys they hold: enumeration, slot setup, password and label
    /// changes, deletion, signing, encryption, decryption and certificate requests. Calls that
    /// carry a secret take it as three byte arrays, passwkey, passw and passwiv, except
    /// Dongles_ConnectKey, which takes a plain string.
    /// </summary>
    public interface IUniCryptSrvTokens
    {
        // Внутренний пароль для COM объекта
        byte[] GetPasswPubKey();

        /// <summary>
        /// Pairs with Dongles_Term, and also returns errProviderNum through an out parameter next
        /// to the int code.
        /// </summary>
        int Dongles_Init(out int errProviderNum);

        int Dongles_Term();

        /// <summary>
        /// keyTag identifies this connection and is the value that Dongles_DisconnectKey later
        /// takes.
        /// </summary>
        int Dongles_ConnectKey(UADongleId id, string password, out int keyTag);

        int Dongles_DisconnectKey(int keyTag);

        /// <summary>
        /// Answers with a bool, so a token error cannot be told apart from a missing key.
        /// </summary>
        bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId);

        /// <summary>
        /// Fills an array with info on every token. Dongles_GetTokenInfo queries one token by
        /// UADongleId instead.
        /// </summary>
        int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens);

        int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo);

        int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys);

        bool Dongles_Exists(UADongleId id);

        /// <summary>
        /// Takes both the admin and the user secret, each with its own iv array, under one shared
        /// passwkey.
        /// </summary>
        int Dongles_InitSlot(UADongleId id, byte[] passwkey, byte[] adminPassw, byte[] adminPasswiv, byte[] userPassw, byte[] userPasswiv);

        /// <summary>
        /// The old and the new secret each carry their own iv array under a single passwkey.
        /// </summary>
        int Dongles_ChangePassword(UADongleId id, byte[] passwkey, byte[] oldPassw, byte[] oldPasswiv, byte[] newPassw, byte[] newPasswiv);

        /// <summary>
        /// Reading a label takes no secret, while Dongles_SetKeyLabel and Dongles_DeleteKey both
        /// require passwkey, passw and passwiv.
        /// </summary>
        int Dongles_GetKeyLabel(UADongleId id, string keyId, out string label);

        int Dongles_SetKeyLabel(UADongleId id, byte[] passwkey, byte[] passw, byte[] passwiv, string keyId, string label);

        int Dongles_DeleteKey(UADongleId id, byte[] passwkey, byte[] passw, byte[] passwiv, string keyId);

        /// <summary>
        /// Keys on the tokens (only on those in tokens, when given) as CryptKeys XML in UTF-16.
        /// </summary>
        int GetCryptKeys(out byte[] keysBuf, List<UADongleId> tokens);

        #region Функции подписи и шифрования/расшифрования

        /// <summary>
        /// Создать цифровую подпись
        /// </summary>
        /// <param name="InBuf">Входной буфер данных</param>
        /// <param name="OutBuf">Буфер с подписью</param>
        /// <param name="SKBuf">Секретный ключ</param>
        /// <param name="token">Класс токена</param>
        /// <param name="CertBuf">Открытый ключ сертификата</param>
        /// <param name="passwkey">Пароль для доступа в COM-объект</param>
        /// <param name="passw">Пароль</param>
        /// <param name="passwiv">Вектор инициализации для пароля</param>
        /// <param name="useOCSP_TSP">Использовать для подписи сертификат с определенным OCSP/TSP-сервером</param>
        /// <param name="userId">УИД пользователя</param>
        int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf,
            byte[] passwkey, byte[] passw, byte[] passwiv, bool useOCSP_TSP, long userId,
            bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP);

        /// <summary>
        /// Reduced form of MakeSign that takes only the data, key, token, certificate and secret
        /// inputs, without the OCSP/TSP, user-id or mode options.
        /// </summary>
        int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, byte[] passwkey, byte[] passw, byte[] passwiv);

        /// <summary>
        /// Single-recipient counterpart of Crypt_MULTI_EncryptStream. It returns an int code,
        /// whereas the multi-recipient method returns a bool and puts OutBuf last.
        /// </summary>
        int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, UADongleId token, byte[] passwkey, byte[] passw, byte[] passwiv, bool cadesCrypt);

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "4#")]
        // Зашифрование данных для нескольких сертификатов получателей сообщения
        bool Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf, UADongleId token, byte[] passwkey, byte[] passw, byte[] passwiv, out byte[] OutBuf, bool cadesCrypt);

        /// <summary>
        /// Takes the sender certificate as an input, whereas CadesDecrypt returns it as an output.
        /// </summary>
        int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, UADongleId token, byte[] passwkey, byte[] passw, byte[] passwiv, byte[] senderCertBuf);

        #endregion
        /// <summary>
        /// Returns an int code and takes no data buffer: only the token, the certificate, the
        /// secret arrays and the flushDonlesCache switch.
        /// </summary>
        int CheckSKMatchCert(UADongleId token, byte[] CertBuf, byte[] passwkey, byte[] passw, byte[] passwiv, bool flushDonlesCache);

        // Создать запросы на сертификат
        int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo,
            byte[] passwkey,
            byte[] namedTokenUserData,
            byte[] namedTokenPasswordData,
            byte[] passwData,
            byte[] passwiv,
            UADongleId token,
            out byte[] request1, out string privateKeyId1,
            out byte[] request2, out string privateKeyId2,
            bool genBoth, bool genSignOnly);

        /// <summary>
        /// Returns the sender certificate through SenderCertBuf, while the own certificate comes in
        /// CertBuf, last in the parameter list.
        /// </summary>
        int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf, UADongleId token,
            byte[] passwkey, byte[] passw, byte[] passwiv, byte[] CertBuf);
    }

    #endregion

    #region Перечислимые типы InteropTypes
    /// <summary>
    /// Tags naming the kind of a buffer. Values are written in hex up to BUF_PACKED_ZIP (0x1A,
    /// which is 26) and partly in decimal after it, so BUF_USC_CERTCRYPT = 35 is 0x23 and
    /// BUF_CADES_SIGN = 0x03e8 equals 1000. The values 27–34 have no name.
    /// </summary>
    public enum USCBuffType
    {
        BUF_UNKNOWN = 0x000,                 // неизвестный тип
        BUF_USC_CRYPT = 0x001,
        BUF_USC_SIGN = 0x002,
        BUF_TRANSPORTABLE = 0x003,           // без упаковки
        BUF_IVK_CRYPT = 0x004,               // ИВК-шифрование
        BUF_IVK_SIGN = 0x005,                // ИВК-подпись
        BUF_PACKED = 0x006,                  // упаковка LZMA
        BUF_ZPOSTTRANSPORTABLE = 0x007,
        BUF_USC_STAMP = 0x008,
        BUF_USC_INTSIGNS = 0x009,
        BUF_USC_INTSTAMP = 0x00A,
        BUF_LST_SGNPROP = 0x00B,
        BUF_PCKBLK = 0x00C,                  // Блок с уп. файлами
        BUF_UNI_CRYPT = 0x00D,
        BUF_UNI_SIGN = 0x00E,
        BUF_RCV_TIME = 0x00F,                // время последнего получения отчета
        BUF_DOC_PRM = 0x010,
        BUF_MERGED = 0x011,
        BUF_UNI_STAMP = 0x012,
        BUF_UNI_INTSIGNS = 0x013,
        BUF_UNI_INTSTAMP = 0x014,

        BUF_ZTP_CRYPT = 0x0015,
        BUF_ZTP_SIGN = 0x0016,
        BUF_ZTP_STAMP = 0x0017,
        BUF_ZTP_INTSIGNS = 0x0018,
        BUF_ZTP_INTSTAMP = 0x0019,

        BUF_PACKED_ZIP = 0x001a,             // упаковка DEFLATE - сжатие ZIP формат обмена
        BUF_USC_CERTCRYPT = 35,
        BUF_CADES_SIGN = 0x03e8, //1000
        BUF_CADES_CRYPT = 1001,

        BUF_EDI_MEDOC_XCHG = 2000,           // Файл обмена Medoc
        BUF_EDI_DATA = 2001                  // Файлы обмена EDI
    }
    #endregion

    #region Перечислимые типы UniCryptSrv
    /// <summary>
    /// Starts at 1, so default(LZMAProcType), which is 0, matches neither Pack nor Unpack.
    /// </summary>
    public enum LZMAProcType
    {
        Pack = 1,
        Unpack = 2
    }
    #endregion

    #region Перечислимые типы UniCryptBSE

    /// <summary>Ошибки, возникающие в процессе выполнения основных функций БШЕ.</summary>
    public enum CryptErrors
    {
        /// <summary>
        /// Codes 0–16 have names, but 17–20 do not. Casting such an int gives an unnamed value
        /// whose ToString is just the number.
        /// </summary>
        CRYPT_OK = 0,
        CRYPT_BUFFER_EMPTY = 1,
        CRYPT_DLL_NOT_LOADED = 2,
        CRYPT_BAD_CERT = 3,
        CRYPT_CERT_NOT_ALLOWED = 4,
        CRYPT_PWD_CANCELLED = 5,
        CRYPT_SK_NOT_MATCH = 6,
        CRYPT_SK_CORRUPT = 7,
        CRYPT_BAD_PASSWORD = 8,

        USC_BAD_BUFFER = 9,
        USC_BUFFER_CORRUPT = 10,
        CRYPT_BAD_SIGN = 11,
        CRYPT_INTERNAL_ERR = 12,
        USC_BAD_CRC = 13,
        CRYPT_NOT_SUPPORTED = 14,
        USC_CHK_ROOT_CERT = 15,
        USC_ERROR_TOKEN = 16,
        /// <summary>
        /// The USC_TS_ names take 21 through 27.
        /// </summary>
        USC_TS_ALG_HASH = 21,
        USC_TS_ENC_REQ = 22,
        USC_TS_ENC_SHELL = 23,
        USC_TS_NO_HASH = 24,
        USC_TS_SOCK = 25,
        USC_TS_ANSWER = 26,
        USC_TS_DIFHASH = 27,
        /// <summary>
        /// A separate block from 101 to 107, after the gap that follows 27.
        /// </summary>
        CRYPT_CERT_REVOKED = 101,
        CertNotFromCentralCA = 102,         // сертификат выдан не центральным ЦСК
        CertOCSPStatusNotExist = 103,       // нет OCSP-статуса сертификата
        OCSPNoResponderCertFound = 104,     // не найден сертификат OCSP-сервера
        TSPHostError = 105,                 // ни один TSP-сервер не дал метку времени
        CRYPT_ERROR_TOKEN = 106,
        TSP_REQUEST_FAILED = 107,           // список доступных TSP-серверов исчерпан
        // ошибки ETOKEN
        ETOKEN_NOMEMORY = 0x10031,
        ETOKEN_PASSWORD_LOCKED = 0x100A4,
        ETOKEN_NOT_PRESENT = 0x100E0
    }

    /// <summary>Ошибки ключевого носителя.</summary>
    internal enum CryptTokenErrors
    {
        /// <summary>
        /// Internal names for token result codes. The values are sparse and grouped by hex range,
        /// for example 0xA0–0xA4 for PIN names and 0x100–0x105 for user login names, so only the
        /// listed numbers have names.
        /// </summary>
        CKR_OK = 0,
        CKR_CANCEL = 1,
        CKR_HOST_MEMORY = 2,
        CKR_SLOT_ID_INVALID = 3,
        CKR_GENERAL_ERROR = 5,
        CKR_FUNCTION_FAILED = 6,
        CKR_ARGUMENTS_BAD = 7,
        CKR_NO_EVENT = 8,
        CKR_NEED_TO_CREATE_THREADS = 9,
        CKR_CANT_LOCK = 10,
        CKR_ATTRIBUTE_READ_ONLY = 0x10,
        CKR_ATTRIBUTE_SENSITIVE = 0x11,
        CKR_ATTRIBUTE_TYPE_INVALID = 0x12,
        CKR_ATTRIBUTE_VALUE_INVALID = 0x13,
        CKR_DATA_INVALID = 0x20,
        CKR_DATA_LEN_RANGE = 0x21,
        CKR_DEVICE_ERROR = 0x30,
        CKR_DEVICE_MEMORY = 0x31,
        CKR_DEVICE_REMOVED = 0x32,
        CKR_ENCRYPTED_DATA_INVALID = 0x40,
        CKR_ENCRYPTED_DATA_LEN_RANGE = 0x41,
        CKR_FUNCTION_CANCELED = 0x50,
        CKR_FUNCTION_NOT_PARALLEL = 0x51,
        CKR_FUNCTION_NOT_SUPPORTED = 0x54,
        CKR_KEY_HANDLE_INVALID = 0x60,
        CKR_KEY_SIZE_RANGE = 0x62,
        CKR_KEY_TYPE_INCONSISTENT = 0x63,
        CKR_KEY_NOT_NEEDED = 0x64,
        CKR_KEY_CHANGED = 0x65,
        CKR_KEY_NEEDED = 0x66,
        CKR_KEY_INDIGESTIBLE = 0x67,
        CKR_KEY_FUNCTION_NOT_PERMITTED = 0x68,
        CKR_KEY_NOT_WRAPPABLE = 0x69,
        CKR_KEY_UNEXTRACTABLE = 0x6A,
        CKR_MECHANISM_INVALID = 0x70,
        CKR_MECHANISM_PARAM_INVALID = 0x71,
        CKR_OBJECT_HANDLE_INVALID = 0x82,
        CKR_OPERATION_ACTIVE = 0x90,
        CKR_OPERATION_NOT_INITIALIZED = 0x91,
        CKR_PIN_INCORRECT = 0xA0,
        CKR_PIN_INVALID = 0xA1,
        CKR_PIN_LEN_RANGE = 0xA2,
        CKR_PIN_EXPIRED = 0xA3,
        CKR_PIN_LOCKED = 0xA4,
        CKR_SESSION_CLOSED = 0xB0,
        CKR_SESSION_COUNT = 0xB1,
        CKR_SESSION_HANDLE_INVALID = 0xB3,
        CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0xB4,
        CKR_SESSION_READ_ONLY = 0xB5,
        CKR_SESSION_EXISTS = 0xB6,
        CKR_SESSION_READ_ONLY_EXISTS = 0xB7,
        CKR_SESSION_READ_WRITE_SO_EXISTS = 0xB8,
        CKR_SIGNATURE_INVALID = 0xC0,
        CKR_SIGNATURE_LEN_RANGE = 0xC1,
        CKR_TEMPLATE_INCOMPLETE = 0xD0,
        CKR_TEMPLATE_INCONSISTENT = 0xD1,
        CKR_TOKEN_NOT_PRESENT = 0xE0,
        CKR_TOKEN_NOT_RECOGNIZED = 0xE1,
        CKR_TOKEN_WRITE_PROTECTED = 0xE2,
        CKR_UNWRAPPING_KEY_HANDLE_INVALID = 0xF0,
        CKR_UNWRAPPING_KEY_SIZE_RANGE = 0xF1,
        CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT = 0xF2,
        CKR_USER_ALREADY_LOGGED_IN = 0x100,
        CKR_USER_NOT_LOGGED_IN = 0x101,
        CKR_USER_PIN_NOT_INITIALIZED = 0x102,
        CKR_USER_TYPE_INVALID = 0x103,
        CKR_USER_ANOTHER_ALREADY_LOGGED_IN = 0x104,
        CKR_USER_TOO_MANY_TYPES = 0x105,
        CKR_WRAPPED_KEY_INVALID = 0x110,
        CKR_WRAPPED_KEY_LEN_RANGE = 0x112,
        CKR_WRAPPING_KEY_HANDLE_INVALID = 0x113,
        CKR_WRAPPING_KEY_SIZE_RANGE = 0x114,
        CKR_WRAPPING_KEY_TYPE_INCONSISTENT = 0x115,
        CKR_RANDOM_SEED_NOT_SUPPORTED = 0x120,
        CKR_RANDOM_NO_RNG = 0x121,
        CKR_DOMAIN_PARAMS_INVALID = 0x130,
        CKR_BUFFER_TOO_SMALL = 0x150,
        CKR_SAVED_STATE_INVALID = 0x160,
        CKR_INFORMATION_SENSITIVE = 0x170,
        CKR_STATE_UNSAVEABLE = 0x180,
        CKR_CRYPTOKI_NOT_INITIALIZED = 0x190,
        CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191,
        CKR_MUTEX_BAD = 0x1A0,
        CKR_MUTEX_NOT_LOCKED = 0x1A1,
        CKR_NEW_PIN_MODE = 0x1B0,
        CKR_NEXT_OTP = 0x1B1,
        CKR_FUNCTION_REJECTED = 0x200
    }

    /// <summary>Типы заявок на сертификат, для функции CreateSimpleCertRequest.</summary>
    public enum CertReqTypes      // Определяет тип запроса на сертификат
    {
        /// <summary>
        /// There are no explicit values, so members count from 0 in order: ReqTypeStamp is 0,
        /// ReqStampEnciph 6, ReqStampPair 11 and ReqFizPair 15. Inserting or moving a member
        /// renumbers every member after it.
        /// </summary>
        ReqTypeStamp,       // Печать организации / печать клиента
        ReqTypeDir,         // Директор
        ReqTypeBuh,         // Главный бухгалтер
        ReqTypeProcessing,  // Процессинг
        ReqTypeEmployee,    // Сотрудник
        ReqTypeFiz,         // Физическое лицо
        /// <summary>
        /// The Enciph block (6–10) lists Fiz before Emp, while the Pair block (11–15) lists Emp
        /// before Fiz. As a result, no single offset maps a base type onto both blocks.
        /// </summary>
        ReqStampEnciph,     // Доп. запрос на шифрование
        ReqDirEnciph,
        ReqBuhEnciph,
        ReqFizEnciph,
        ReqEmpEnciph,
        ReqStampPair,       // Доп. запрос на подпись
        ReqDirPair,
        ReqBuhPair,
        ReqEmpPair,
        ReqFizPair
    }

    /// <summary>
    /// ACSK_USC is 0 and ACSK_UKRAINE is 1, by position.
    /// </summary>
    public enum CertReqACSKType
    {
        ACSK_USC,
        ACSK_UKRAINE
    }

    /// <summary>Варианты использования закрытого ключа.</summary>
    public enum TExtKeyUsage
    {
        /// <summary>
        /// Bit values meant to be combined, but the enum lacks [Flags], so ToString prints a
        /// combination as a number. ekuDummy is -1, which has all bits set.
        /// </summary>
        ekuDummy = -1,       // Очистить список
        ekuNone = 0,
        ekuDef = 0x01,       // Цифровая подпись
        ekuOCSP = 0x02,      // OCSP - подтверждение статуса сертификата
        ekuTSP = 0x04,       // TSP - метка времени
        ekuAuthServer = 0x08,      // SSL, Server Authentication
        ekuAuthClient = 0x10,      // SSL, Client Authentication
        ekuAuthCode = 0x20,      // Подпись кода
        ekuAuthEmail = 0x40,      // S/MIME, e-mail

        ekuOrgStamp = 0x080,
        ekuRegClaim = 0x100,      // Подписание заявок на регистрацию
        ekuAnyUsage = 0x200,      // Другое применение

        // Типы сертификатов
        ekuCertTypeDir = 0x10000,    // Директор
        ekuCertTypeBuhg = 0x20000,    // Главный бухгалтер
        ekuCertTypeStamp = 0x40000,    // Печать/Штамп юр.лица
        ekuCertTypeSgNlNk = 0x80000,
        ekuCertTypeAdmReg = 0x100000,
        /// <summary>
        /// Mask over bits 16–23 that covers every ekuCertType value, including ekuCertTypePhys
        /// (0x200000). For example, (ekuDef | ekuCertTypeDir) &amp; ekuCertTypes = 0x10001 &amp;
        /// 0xff0000 = 0x10000, which isolates the type from the usage bits.
        /// </summary>
        ekuCertTypes = 0xff0000,
        ekuCertTypePhys = 0x200000
    }

    /// <summary>Варианты использования ключей, описанные в сертификате</summary>
    public enum TKeyUsage
    {
        /// <summary>
        /// Single-bit usages plus composites. kuDecipherOnly, at 0x8000, is the only bit above
        /// 0x100.
        /// </summary>
        kuDummy = -1,        // Инициализация
        kuNone = 0,
        kuDecipherOnly = 0x8000,  // Только расшифрование

        kuEncipherOnly = 0x0001,
        kuCRLSign = 0x0002,      // Подписать CRL
        kuKeyCertSign = 0x0004,  // Подписать сертификат

        kuKeyAgreement = 0x0008,

        kuDataEncipherment = 0x0010,

        kuKeyEncipherment = 0x0020,

        kuNonRepudiation = 0x0040,

        kuDigitalSignature = 0x0080,
        kuUnknown = 0x0100,

        /// <summary>
        /// These composites are built with + (kuCRL with |). Since each addend is a different
        /// single bit, adding gives the same result as OR, but an addend that shared a bit would
        /// carry into the next bit.
        /// </summary>
        kuUserKey = kuDigitalSignature + kuNonRepudiation + kuKeyEncipherment,  // 0xE0
        kuCA = kuDigitalSignature + kuNonRepudiation + kuKeyCertSign,          // 0xC4
        kuCRL = kuDigitalSignature | kuNonRepudiation | kuCRLSign,              // 0xC2
        kuAllEnciphermentApps = kuKeyAgreement + kuDataEncipherment + kuKeyEncipherment            // 0x38
    }

    /// <summary>Информация об атрибуте в сертификате.</summary>
    [Serializable]
    public enum CertAppointment
    {
        /// <summary>
        /// All (0x3) equals Sign | Enciph (0x1 | 0x2).
        /// </summary>
        Unknown = 0,
        Sign = 0x1,
        Enciph = 0x2,
        All = 0x3
    }

    [Serializable]
    public enum VerificationOfSignatures
    {
        /// <summary>
        /// A default-initialised value reads as UNKNOWN (0), not as NOTSIGNED.
        /// </summary>
        UNKNOWN = 0,
        NOTSIGNED = 1,
        SUCCESSFUL_VALIDATION = 2,
        FAILED_VALIDATION = 3,
        VALIDATION_NOT_FULLY = 4
    }

    [Serializable]
    public enum ACSKType
    {
        /// <summary>
        /// cskNone is -1, leaving 0 for cskUSC. Values skip up to cskGovInfomUst = 30, and the four
        /// members after it take 31, 32, 33 and 34 by position.
        /// </summary>
        cskNone = -1,
        cskUSC = 0,
        cskIVK = 1,
        cskUSS = 2,
        cskUNIS = 5,
        cskMASTERKEY = 6,
        cskPrivatBank = 7,
        cskUZC = 8,
        cskQLB = 9,
        cskDPS = 14,
        cskGovInfomUst = 30,
        cskOrgsUst,
        cskKeySystems,
        cskNacBank,
        cskUkrSibBank
    }

    [Serializable]
    public enum GlobalCfgPrgType
    {
        /// <summary>
        /// There is no zero member, so a default value has no name.
        /// </summary>
        gcfgPrgPlus = 1,
        gcfgPrgInsp = 2,
        gcfgPrgCorp = 3
    }
    #endregion

    #region Перечислимые типы YQCrypt
    public enum TenSigningScheme
    {
        /// <summary>
        /// Consecutive values 0–24: ten DSTU4145 entries (0–9), then fourteen hash/RSA entries
        /// (10–23) in 1024/2048 pairs, then enOTHER_SCHEME.
        /// </summary>
        enDSTU4145_PB0 = 0,
        enDSTU4145_PB1 = 1,
        enDSTU4145_PB2 = 2,
        enDSTU4145_PB3 = 3,
        enDSTU4145_PB4 = 4,
        enDSTU4145_PB5 = 5,
        enDSTU4145_PB6 = 6,
        enDSTU4145_PB7 = 7,
        enDSTU4145_PB8 = 8,
        enDSTU4145_PB9 = 9,
        enMD2_RSA_1024 = 10,
        enMD2_RSA_2048 = 11,
        enMD4_RSA_1024 = 12,
        enMD4_RSA_2048 = 13,
        enMD5_RSA_1024 = 14,
        enMD5_RSA_2048 = 15,
        enSHA1_RSA_1024 = 16,
        enSHA1_RSA_2048 = 17,
        enSHA256_RSA_1024 = 18,
        enSHA256_RSA_2048 = 19,
        enSHA384_RSA_1024 = 20,
        enSHA384_RSA_2048 = 21,
        enSHA512_RSA_1024 = 22,
        enSHA512_RSA_2048 = 23,
        enOTHER_SCHEME = 24
    }


    public enum TenPublicKeyAlgorithm
    {
        /// <summary>
        /// enPK_Dummy is -1, even though it is declared last.
        /// </summary>
        enDSTU4145_ALG = 0,
        enRSA_ALG = 1,
        enOTHER_ALG = 2,
        enPK_Dummy = -1
    }

    public enum TenTspResponseStatus
    {
        /// <summary>
        /// Unknown is -1, outside the 0–5 range of the other statuses.
        /// </summary>
        Unknown = -1,
        Granted = 0,
        GrantedWithMods = 1,
        Rejection = 2,
        Waiting = 3,
        RevocationWarning = 4,
        RevocationNotification = 5
    }

    public enum TenTspResponseFailureInfo
    {
        /// <summary>
        /// Values are bit positions; shifting 1 left by one gives the matching TTSSrvErrCdBits
        /// flag. For example, TimeNotAvailable = 14 and 1 &lt;&lt; 14 = 0x4000 =
        /// enTTSSrvErr_TimSrc; SystemFailure = 25 and 1 &lt;&lt; 25 = 0x2000000 =
        /// enTTSSrvErr_SysErr.
        /// </summary>
        BadAlg = 0,
        BadRequest = 2,
        BadDataFormat = 5,
        TimeNotAvailable = 14,
        UnacceptedPolicy = 15,
        UnacceptedExtension = 16,
        AddInfoNotAvailable = 17,
        SystemFailure = 25
    }

    [Flags]
    public enum TTSSrvErrCdBits
    {
        /// <summary>
        /// 0 means success. The four highest flags, 0x4000000 to 0x20000000 (bits 26–29), have no
        /// TenTspResponseFailureInfo counterpart.
        /// </summary>
        enTTSSrvErr_Succ = 0,       // Возвращено без ошибки
        enTTSSrvErr_IdAlg = 0x1,    // Неверный OID алгоритма хэширования
        enTTSSrvErr_DisReq = 0x04,    // Не разбирается запрос
        enTTSSrvErr_InvFrm = 0x20,   // Неверный формат запроса
        enTTSSrvErr_TimSrc = 0x4000,   // Временной источник не доступен
        enTTSSrvErr_Policy = 0x8000,   // Неподдерживаемая политика
        enTTSSrvErr_ExtReq = 0x10000,  // В запросе есть допол. данные которые не поддерживаются
        enTTSSrvErr_AddInf = 0x20000,  // Дополнительная информация не доступна (не поддерживается)
        enTTSSrvErr_SysErr = 0x2000000,  // Системные ошибки
        enTTSSrvErr_OutSrv = 0x4000000,
        enTTSSrvErr_Busy = 0x8000000,  // Сервер перегружен запросами
        enTTSSrvErr_RvkWrn = 0x10000000, // Предупреждение об отзыве
        enTTSSrvErr_Revoke = 0x20000000  // Сертификат отозван
    }

    public enum OcspCertStatus
    {
        /// <summary>
        /// default(OcspCertStatus) is Ok, so an unset value reads as a good status.
        /// </summary>
        Ok = 0,      // Корректен
        Revoked = 1, // Отозван
        Unknown = 2  // Статус неизвестен
    }

    public struct EnvelopeType
    {
        /// <summary>
        /// A struct that only holds int constants, so callers compare plain ints instead of an enum
        /// type. 0 is etUnknown.
        /// </summary>
        public const int etUnknown = 0;
        public const int etSignedData = 1;
        public const int etEnvelopedData = 2;
    }

    // Типы ключевых носителей
    [Serializable]
    public enum DongleType
    {
        /// <summary>
        /// default(DongleType) is Avtor (0), not Unknown.
        /// </summary>
        Unknown = -1,    // Неизвестен
        Avtor = 0,
        Almaz = 1,
        Crystal = 2,
        Avest = 3,
        Efit = 4,
        Gryada301 = 5
    }

    /// <summary>Варианты использования ключа.</summary>
    [Serializable]
    [Flags]
    public enum TenKeyUsage
    {
        /// <summary>
        /// [Flags] form of TKeyUsage's single bits with the same numbers, so a cast between the two
        /// keeps those bits. enKuDummy is -1 with all bits set, so under [Flags] it overlaps every
        /// other flag.
        /// </summary>
        enKuNone = 0,
        enKuDecipherOnly = 0x8000,  // Только расшифрование
        enKuEncipherOnly = 0x0001,
        enKuCRLSign = 0x0002,      // Подписать CRL
        enKuKeyCertSign = 0x0004,      // Подписать сертификат
        enKuKeyAgreement = 0x0008,
        enKuDataEncipherment = 0x0010,
        enKuKeyEncipherment = 0x0020,
        enKuNonRepudiation = 0x0040,
        enKuDigitalSignature = 0x0080,
        enKuUnknown = 0x0100,
        enKuDummy = -1
    } // TenKeyUsage

    /// <summary>Алгоритм которым была зашифрована информация.</summary>
    public enum TenEncryptionScheme : uint
    {
        /// <summary>
        /// Backed by uint, so the sentinel enEN_Dummy is written as 0xFFFFFFFF, the uint maximum,
        /// instead of -1. The schemes run from 0 to 0x1B, which is 28 values.
        /// </summary>
        enECDH_GOST_ECB = 0,
        enECDH_GOST_OFB = 0x01,
        enECDH_GOST_CFB = 0x02,
        enRSA_AES128_ECB = 0x03,
        enRSA_AES192_ECB = 0x04,
        enRSA_AES256_ECB = 0x05,
        enRSA_AES128_CBC = 0x06,
        enRSA_AES192_CBC = 0x07,
        enRSA_AES256_CBC = 0x08,
        enRSA_AES128_OFB = 0x09,
        enRSA_AES192_OFB = 0x0A,
        enRSA_AES256_OFB = 0x0B,
        enRSA_AES128_CFB = 0x0C,
        enRSA_AES192_CFB = 0x0D,
        enRSA_AES256_CFB = 0x0E,
        enRSA_AES128_CTR = 0x0F,
        enRSA_AES192_CTR = 0x10,
        enRSA_AES256_CTR = 0x11,
        enRSA_DES_ECB = 0x12,
        enRSA_DES_CBC = 0x13,
        enRSA_DES_OFB = 0x14,
        enRSA_DES_CFB = 0x15,
        enRSA_DES_CTR = 0x16,
        enRSA_TDEA_ECB = 0x17,
        enRSA_TDEA_CBC = 0x18,
        enRSA_TDEA_OFB = 0x19,
        enRSA_TDEA_CFB = 0x1A,
        enRSA_TDEA_CTR = 0x1B,
        enEN_Dummy = 0xFFFFFFFF,
    }

    // Режим взаимодействия с такими интегральными конфигурациями как 1С, Клиент-Банк.
    [Serializable]
    public enum PrgInteropMode
    {
        /// <summary>
        /// PrgNone is 0, and Prg1C and PrgCl take 1 and 2 by position.
        /// </summary>
        PrgNone = 0,
        Prg1C,
        PrgCl
    }

    internal enum KeyChkResult
    {
        /// <summary>
        /// 0 is success, and every failure is a negative value from -1 to -6.
        /// </summary>
        KEYCHK_OK = 0,
        KEYCHK_INVALID_KEY = -1,
        KEYCHK_EXPIRED = -2,
        KEYCHK_INVALID_EDRPOU = -3,
        KEYCHK_E_INTEROP = -4,
        KEYCHK_E_CRYPT = -5,
        KEYCHK_INVALID_RRO = -6
    }
    #endregion
}
