/*
 * Declares the native function signatures that UniCryptWrapper uses for token, service and
 * envelope operations. Each is a delegate with the stdcall convention and ANSI string marshaling,
 * so string parameters are sent as single-byte ANSI text. Most of these functions return an int
 * status code. Output buffers come from the caller, with their length passed by reference or by
 * pointer so the native side can update it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_DeleteKey(int keyTag, string keyId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_DisconnectKey(int keyTag);

        /// <summary>
        /// [Out] copies the marshalled key structures back into the caller's array after the call.
        /// keysCount is passed by reference so native code can read and change it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_EnumTokenKeys(int keyTag, [Out]UADonglesKeyInfo[] keys, ref int keysCount);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_EnumTokens([Out]UADonglesTokenInfo[] tokens, ref int tokensCount);

        /// <summary>
        /// Takes raw unmanaged memory for the name, so the caller allocates nameBuf, frees it and
        /// passes its size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_FindNamedKey(int keyTag, string subjectKeyId, IntPtr nameBuf, int nameBufSz);

        /// <summary>
        /// The label is marshalled back through a StringBuilder, with labelBufSz passed as its
        /// size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_GetKeyLabel(int keyTag, string keyId, StringBuilder labelBuf, int labelBufSz);

        /// <summary>
        /// tokenInfo is passed by reference and filled in place.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_GetTokenInfo(string providerName, int slotId, ref UADonglesTokenInfo tokenInfo);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_Init(out int errProviderNum);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_InitSlot(string providerName, int slot, string adminPassword, string userPassword, string label);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_SetKeyLabel(int keyTag, string keyId, string newLabel);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLDongles_Term();

        /// <summary>
        /// The init and term functions return nothing, so their failures cannot be reported through
        /// a status code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void TUCLIIT_Init();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void TUCLIIT_Term();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLSVC_GetCertACSK(string isn);

        /// <summary>
        /// Marked unsafe because envelopeLen is a raw int pointer rather than ref, so callers must
        /// pin the length or allocate it on the stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private unsafe delegate int TUCLUA1_AddTimestamp(byte[] origEnvelope, int origEnvelopeLen,
            byte[] cert, int certLen,
            byte[] envelope, int* envelopeLen,
            ref UATSInfo tsInfo, out int WSAResponse, string host, int port, int timeout);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLUA1_AddTimestampExt(byte[] origEnvelope, int origEnvelopeLen,
            byte[] timestamp, int timestampLen,
            byte[] envelope, ref int envelopeLen);

        /// <summary>
        /// The private key is passed as bytes together with an ANSI password. The decrypted output
        /// goes into data, with its length passed by reference.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLUA1_Decrypt(byte[] envelope, int envelopeLen,
            byte[] privateKey, int privateKeyLen, string password,
            byte[] certRecipient, int certRecipientLen,
            byte[] data, ref int dataLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLUA1_Encrypt(byte[] data, int dataLen,
            byte[] cert, int certLen,
            byte[] privateKey, int privateKeyLen, string password,
            byte[] recipientCert, int recipientCertLen,
            byte[] envelope, ref int envelopeLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate int TUCLUA1_GetTimestampInfo(byte[] envelope, int envelopeLen, ref UATSInfo tsInfo);
    }
}
