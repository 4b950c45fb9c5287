/*
 * Declares the delegate types through which UniCryptWrapper calls the native signing library. The
 * UnmanagedFunctionPointer attribute lets a native function pointer be wrapped as one of these
 * types: stdcall, with strings marshaled as ANSI. The TUCLD types take the library handle that
 * TUCLD_InitF returns as their first argument. The UCLCTX types work directly on the buffers they
 * are given, and the UCLDongles types address a token by provider name and slot. The common shape
 * is a byte array followed by its length. An output buffer comes with a length passed by ref, so
 * the library can write a length back. The result is an int code that callers compare with
 * CRYPT_OK.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VELVARIA.Crypt
{
    // Delegate types of the signing library's functions that the other parts of UniCryptWrapper
    // name but did not declare. Parameters and return types follow the calls in
    // UniCryptWrapper*.cs and UniCryptSrvReqMgr; the library itself (unicryptd.dll) is a native
    // Windows host and is not part of this source.
    public static partial class UniCryptWrapper
    {
        /// <summary>
        /// Kept as an int because every delegate here returns an int code, so results can be
        /// compared without a cast at each call.
        /// </summary>
        private const int CRYPT_OK = (int)CryptErrors.CRYPT_OK;

        #region Function table (TUCLD) and exports UCLD_*

        /// <summary>
        /// Returns a raw pointer to a sequence of IntPtr values, which is why the delegate is
        /// declared unsafe; reading through the pointer also needs an unsafe context.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private unsafe delegate IntPtr* TUCLD_GetMethods2();

        /// <summary>
        /// Callback the native side invokes with a message and its source location. A delegate
        /// instance handed to native code must stay referenced for as long as the library may call
        /// it, or the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void TUCLD_Logger(string msg, string func, string file, int line);

        /// <summary>
        /// The TUCLD_Logger argument is marshaled as a function pointer to the managed callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_SetupLogger(TUCLD_Logger logger);

        /// <summary>
        /// errorDllName is filled by the library, so the StringBuilder must have at least
        /// errorDllNameSize capacity. The handle comes back through lib and is later passed to
        /// TUCLD_Term and to the other TUCLD calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_InitF(string configFile, StringBuilder errorDllName, int errorDllNameSize, out UIntPtr lib, IntPtr reserved);

        /// <summary>
        /// Takes the same handle TUCLD_InitF produced; calls made with it afterwards have no valid
        /// handle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Term(UIntPtr lib);

        /// <summary>
        /// Reports nmr through an out parameter; nmr is then an input of the name, random, signing,
        /// certificate and password delegates below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Buffer_GetType(UIntPtr lib, byte[] buf, int bufLen, out int nmr);

        /// <summary>
        /// name receives text of at most nameSize characters, so the StringBuilder's capacity must
        /// match nameSize.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_GetLibCSKName(UIntPtr lib, int nmr, StringBuilder name, int nameSize);

        /// <summary>
        /// The library fills buf; bufLen tells it how many bytes it may write.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_GetRandom(UIntPtr lib, int nmr, byte[] buf, int bufLen);

        /// <summary>
        /// The signed result goes to outBuf, and outBufLen is passed by ref so the library can
        /// report the written length. The key, certificate and password are all inputs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Sign_MakeP(UIntPtr lib, int nmr, byte[] inBuf, int inBufLen, byte[] outBuf, ref int outBufLen,
            byte[] privateKey, int privateKeyLen, byte[] cert, int certLen, string password);

        /// <summary>
        /// Same parameters as TUCLD_Sign_MakeP, except that the output buffer is named signBuf.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Sign_MakeExt(UIntPtr lib, int nmr, byte[] inBuf, int inBufLen, byte[] signBuf, ref int signBufLen,
            byte[] privateKey, int privateKeyLen, byte[] cert, int certLen, string password);

        /// <summary>
        /// Unlike TUCLD_Sign_CheckValidExtRoot, this takes no nmr and instead returns libIdx. It
        /// can write both outBuf and the certificate, each with a length by ref; checkRoot is an
        /// int flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Sign_CheckValidPRoot(UIntPtr lib, byte[] inBuf, int inBufLen, byte[] outBuf, ref int outBufLen,
            byte[] cert, ref int certLen, out int libIdx, int checkRoot);

        /// <summary>
        /// Here signBuf is an input with a plain int length, while cert is written back with its
        /// length by ref.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Sign_CheckValidExtRoot(UIntPtr lib, int nmr, byte[] inBuf, int inBufLen, byte[] signBuf, int signBufLen,
            byte[] cert, ref int certLen, int checkRoot);

        /// <summary>
        /// UACertInfo is passed by ref, so its fields are marshaled in and copied back after the
        /// call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Cert_GetStructB(UIntPtr lib, int nmr, byte[] cert, int certLen, ref UACertInfo info);

        /// <summary>
        /// UAExtCertInfo is packed with fixed-size ANSI string fields, and its managed layout has
        /// to match the bytes the library writes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Cert_GetExtStructB(UIntPtr lib, int nmr, byte[] cert, int certLen, ref UAExtCertInfo info);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Cert_Verify(UIntPtr lib, int nmr, byte[] cert, int certLen, byte[] rootCert, int rootCertLen);

        /// <summary>
        /// The old key blob is read; the re-protected key is written into newKey, and newKeyLen is
        /// updated by ref.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_ChangeKeyPassword(UIntPtr lib, int nmr, string oldPassword, byte[] oldKey, int oldKeyLen,
            string newPassword, byte[] newKey, ref int newKeyLen);

        /// <summary>
        /// [In, Out] makes the marshaler copy the revoked-certificate entries back into the managed
        /// array. revokedCertsCount is passed by ref next to the array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_CRL_GetInfo(UIntPtr lib, int nmr, byte[] crl, int crlLen, ref UACRLinfo info,
            [In, Out] UARevCert[] revokedCerts, ref int revokedCertsCount);

        /// <summary>
        /// The certificates found in the envelope are returned as UARecord entries copied back into
        /// the array; certsCount is passed by ref.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Crypt_MULTI_GetCerts(UIntPtr lib, byte[] envelope, int envelopeLen, [In, Out] UARecord[] certs, ref int certsCount);

        /// <summary>
        /// Recipients come back as full UAExtCertInfo records, with the array and count handled as
        /// in TUCLD_Crypt_MULTI_GetCerts.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLD_Crypt_EnumRecipients(UIntPtr lib, byte[] envelope, int envelopeLen, [In, Out] UAExtCertInfo[] recipients, ref int recipientsCount);

        // Entries of the function table that the wrapper never calls. Their types only keep each
        // entry's slot in TUCLD, which InitFunc fills in declaration order; no parameters are
        // declared because no call here passes any.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_InitM();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_ThrdInit();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_ThrdTerm();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Buffer_GetNmr();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_CheckLibNmr();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_CheckLibName();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_CheckLibIdx();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_GetLibIdxR();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_GetLibIdxN();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_GetLibNmr();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_GetLibCanChkSgnCompl();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_CheckValidP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_EncryptP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_DecryptP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Cert_CheckSKMatchB();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_MakeIntSignsP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_RemoveIntSignsP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_CheckIntSignsP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_CheckDecrSignsP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_GetHashP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_GetHashSignP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_GetHashCryptP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_FreeBlk();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_MakeP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_MakeHP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_RemoveP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_CheckValidP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_GetP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Timestamp_GetDataP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_OCSP_Check();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Symmetric();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_StreamEncryptionInit();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_StreamEncryptionProcess();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_StreamEncryptionEnd();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_CreateSimpleCertRequest();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_EncryptExP();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_EncryptGrp();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_CRL_Verify();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Crypt_MULTI_Encrypt();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_Sign_CheckValidExt();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLD_ConvertKeyContainerQLToIIT();

        #endregion

        #region Exports UCLCTX_*

        /// <summary>
        /// Unlike the TUCLD types, this takes no library handle. The keys come back as UARecord
        /// entries, and authType is exchanged by ref.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetKeysFromPBContainer(byte[] pbKey, int pbKeyLen, string password, byte[] cert, int certLen,
            [In, Out] UARecord[] keys, ref int keysCount, IntPtr reserved, ref int authType);

        /// <summary>
        /// The response is taken as a raw pointer, so the memory behind it must stay valid and
        /// unmoved for the whole call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetOCSPResponseInfo(IntPtr response, int responseLen, ref UAOCSPBasicResponseInfo info,
            [In, Out] UAOCSPCertInfo[] certInfos, ref int certInfosCount);

        /// <summary>
        /// index selects which originator certificate of the envelope is copied into cert.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetOriginatorCertificate(byte[] envelope, int envelopeLen, int index, byte[] cert, ref int certLen);

        /// <summary>
        /// No lengths are passed for keyId1 and keyId2, so the library decides how much it writes.
        /// Both arrays must be at least that long.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetSubjectKeyIdentifier(byte[] privateKey, int privateKeyLen, string password, byte[] keyId1, byte[] keyId2);

        // The same export as TUCLCTX_GetTimestampInfoPtr, taking the timestamp as a managed array.
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetTimestampInfo(byte[] timestamp, int timestampLen, ref UATSInfo info);

        /// <summary>
        /// The caller owns the memory behind timestamp and keeps it alive during the call, unlike
        /// the byte[] variant where the marshaler handles the array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_GetTimestampInfoPtr(IntPtr timestamp, int timestampLen, ref UATSInfo info);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_RemoveContent(byte[] container, int containerLen, byte[] outContainer, ref int outContainerLen);

        /// <summary>
        /// signIndex and signCount pick the signatures to drop; the reduced container is written to
        /// outContainer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_RemoveSignature(byte[] container, int containerLen, int signIndex, int signCount,
            byte[] outContainer, ref int outContainerLen);

        /// <summary>
        /// Talks to a server at host and port, waiting up to timeout; the revocation outcome is
        /// returned separately from the int result code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_RequestCMP(string keyId, byte[] request, int requestLen, [In, Out] UARecord[] certs, ref int certsCount,
            out int revocationResult, string host, int port, int timeout);

        /// <summary>
        /// Public, unlike most delegates here, so code outside UniCryptWrapper can name the type.
        /// The network-level result comes back through WSAResponse, separately from the return
        /// code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int TUCLCTX_RequestOCSP(UARecord[] targetCerts, int targetCertsCount, byte[] cert, int certLen,
            byte[] privateKey, int privateKeyLen, string password, byte[] response, ref int responseLen,
            ref UAOCSPBasicResponseInfo responseInfo, ref UAOCSPCertInfo certInfo, out int WSAResponse, string host, int port, int timeout);

        /// <summary>
        /// info is a raw pointer rather than ref UATSInfo, so the caller allocates and reads the
        /// structure itself. Public for the same reason as TUCLD_RequestOCSP.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate int TUCLCTX_RequestTimestampExt(byte[] request, int requestLen, byte[] timestamp, ref int timestampLen,
            IntPtr info, out int WSAResponse, string host, int port, int timeout);

        /// <summary>
        /// completeInfos carries no [In, Out] attribute, unlike the arrays the library fills, and
        /// signIndex chooses the signature it applies to.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_SetCompleteInfo(byte[] container, int containerLen, int signIndex,
            UACADESCompleteCertInfo[] completeInfos, int completeInfosCount, byte[] outContainer, ref int outContainerLen);

        /// <summary>
        /// Each verification result is written into results, with resultsCount passed by ref.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLCTX_Verify(byte[] container, int containerLen, [In, Out] int[] results, ref int resultsCount);

        // Exports bound in InitFunc that no code here calls; see the note on the unused table entries.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLCTX_RequestTimestamp();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLCTX_GetSignedDataCertificate();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TUCLCTX_VerifyExternal();

        #endregion

        #region Exports UCLDongles_*

        /// <summary>
        /// A token is addressed by provider name and slot, the same pair CryptKey records as
        /// ProviderName and SlotId.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_ChangePassword(string providerName, int slotId, string oldPassword, string newPassword);

        /// <summary>
        /// On success the connected key is identified by the keyTag returned through the out
        /// parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_ConnectKey(string providerName, int slotId, string password, out int keyTag);

        /// <summary>
        /// Takes separate device and key passwords, and picks the key by name and label; the label
        /// corresponds to CryptKey.KeyLabel.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_ConnectNamedKey(string providerName, int slotId, string devicePassword, string keyName,
            string keyLabel, string keyPassword, out int keyTag);

        #endregion
    }
}
