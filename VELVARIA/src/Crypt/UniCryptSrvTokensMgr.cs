/*
 * Server-side token manager, exposed as a MarshalByRefObject, that maps remote token and key calls
 * onto UniCryptWrapper. Methods that need a token password receive it as an encoded byte array
 * plus an IV and decode it with Dongles_AesDecryptPassword before forwarding. Token enumeration
 * marks every returned slot as remote. GetCryptKeys enumerates tokens and then lists their keys,
 * and CreateSimpleCertRequest connects, generates requests and always disconnects.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VELVARIA.Crypt
{
    public class UniCryptSrvTokensMgr : MarshalByRefObject, IUniCryptSrvTokens
    {
        /// <summary>
        /// Returns null; this manager provides no key.
        /// </summary>
        public byte[] GetPasswPubKey()
        { return null; }

        public int Dongles_Init(out int errProviderNum)
        {
            return UniCryptWrapper.Dongles_Init(out errProviderNum);
        }

        public int Dongles_Term()
        {
            return UniCryptWrapper.Dongles_Term();
        }

        /// <summary>
        /// The keyTag returned here is the handle that Dongles_DisconnectKey later releases, as
        /// CreateSimpleCertRequest does in its finally block.
        /// </summary>
        public int Dongles_ConnectKey(UADongleId id, string password, out int keyTag)
        {
            return UniCryptWrapper.Dongles_ConnectKey(id, password, out keyTag);
        }

        public int Dongles_DisconnectKey(int keyTag)
        {
            return UniCryptWrapper.Dongles_DisconnectKey(keyTag);
        }

        public int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
        {
            int res = UniCryptWrapper.Dongles_EnumTokens(out tokens);
            // Tokens are changed only on success with a non-null array; a failed enumeration
            // passes the wrapper's result through unchanged.
            if (res == 0 && tokens != null)
            {
                for (int i = 0; i < tokens.Length; i++)
                {
                    //Сервер признает, что он удаленный
                    tokens[i].SlotFlags |= UADonglesSlotFlags.UADonglesSlotFlags_RemoteSlot;
                }
            }
            return res;
        }

        public int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo)
        {
            return UniCryptWrapper.Dongles_GetTokenInfo(id, out tokenInfo);
        }

        public int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys)
        {
            return UniCryptWrapper.Dongles_EnumTokenKeys(id, out keys);
        }

        public bool Dongles_Exists(UADongleId id)
        {
            return UniCryptWrapper.Dongles_Exists(id);
        }

        /// <summary>
        /// Each password has its own IV, and both are decoded with the same passwkey. A null or
        /// empty encoded value becomes an empty string.
        /// </summary>
        public int Dongles_InitSlot(UADongleId id, byte[] passwkey, byte[] adminPassw, byte[] adminPasswiv,
            byte[] userPassw, byte[] userPasswiv)
        {
            string adminPasswd;
            Dongles_AesDecryptPassword(passwkey, adminPassw, adminPasswiv, out adminPasswd);
            string userPasswd;
            Dongles_AesDecryptPassword(passwkey, userPassw, userPasswiv, out userPasswd);

            return UniCryptWrapper.Dongles_InitSlot(id, adminPasswd, userPasswd);
        }

        /// <summary>
        /// Decodes the old and the new password the same way as Dongles_InitSlot before calling the
        /// wrapper.
        /// </summary>
        public int Dongles_ChangePassword(UADongleId id, byte[] passwkey, byte[] oldPassw, byte[] oldPasswiv,
            byte[] newPassw, byte[] newPasswiv)
        {
            string oldPasswd;
            Dongles_AesDecryptPassword(passwkey, oldPassw, oldPasswiv, out oldPasswd);
            string newPasswd;
            Dongles_AesDecryptPassword(passwkey, newPassw, newPasswiv,out newPasswd);

            return UniCryptWrapper.Dongles_ChangePassword(id, oldPasswd,
                 newPasswd);
        }

        public int Dongles_GetKeyLabel(UADongleId id, string keyId, out string label)
        {
            return UniCryptWrapper.Dongles_GetKeyLabel(id, keyId, out label);
        }

        /// <summary>
        /// Decodes one password; Dongles_DeleteKey and Dongles_DeleteNamedKey below follow the same
        /// pattern.
        /// </summary>
        public int Dongles_SetKeyLabel(UADongleId id, byte[] passwkey, byte[] passw, byte[] passwiv, string keyId, string label)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.Dongles_SetKeyLabel(id, passwd, keyId, label);
        }

        public int Dongles_DeleteKey(UADongleId id, byte[] passwkey, byte[] passw, byte[] passwiv, string keyId)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.Dongles_DeleteKey(id, passwd, keyId);
        }

        public int Dongles_DeleteNamedKey(UADongleId id, byte[] passwkey, byte[] passw, byte[] passwiv, string subjectKeyId)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.Dongles_DeleteNamedKey(id, passwd, subjectKeyId);
        }

        /// <summary>
        /// Only the password is decoded here. Every other argument, including the nullable
        /// allowOtherCSK, goes to the wrapper as received.
        /// </summary>
        public int MakeSign(byte[] InBuf, out byte[] OutBuf,
            byte[] SKBuf, UADongleId token, byte[] CertBuf, 
            byte[] passwkey, byte[] passw, byte[] passwiv, 
            bool useOCSP_TSP, long userId, bool? allowOtherCSK,
            bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf,
             passwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode,
             logErrors, requiredOCSPTSP);
        }
        /// <summary>
        /// Decodes the password as MakeSign does, but passes none of the OCSP, timestamp or format
        /// options.
        /// </summary>
        public int MakeSignExt(byte[] InBuf, out byte[] SignBuf,
            byte[] SKBuf, UADongleId token, byte[] CertBuf,
            byte[] passwkey, byte[] passw, byte[] passwiv)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.MakeSignExt(InBuf, out SignBuf, SKBuf, token, CertBuf, passwd);
        }

        public int CryptEncrypt(byte[] InBuf, out byte[] OutBuf,
         byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf,
         UADongleId token, byte[] passwkey, byte[] passw, byte[] passwiv, bool cadesCrypt)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey,passw,passwiv, out passwd);

            return UniCryptWrapper.CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, token, passwd, cadesCrypt);
        }

        /// <summary>
        /// Returns the wrapper's bool success flag instead of an int code, unlike the methods
        /// around it.
        /// </summary>
        public bool Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf,
             byte[] SKBuf, UADongleId token,
             byte[] passwkey, byte[] passw, byte[] passwiv, out byte[] OutBuf, bool cadesCrypt)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf,
                SKBuf, token, passwd, out OutBuf, cadesCrypt);
        }


        public int CryptDecrypt(byte[] InBuf, out byte[] OutBuf,
         byte[] certBuf, byte[] SKBuf, UADongleId token,
         byte[] passwkey, byte[] passw, byte[] passwiv, byte[] senderCertBuf)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf, token, passwd, senderCertBuf);
        }

        public int CheckSKMatchCert(UADongleId token, byte[] CertBuf,
     byte[] passwkey, byte[] passw, byte[] passwiv, bool flushDonlesCache)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.CheckSKMatchCert(token, CertBuf, passwd, flushDonlesCache);
        }

        public int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, 
             byte[] passwkey, byte[] namedTokenUserData, byte[] namedTokenPasswordData, byte[] passwData, byte[] passwiv,
            UADongleId token, out byte[] request1, out string privateKeyId1, out byte[] request2, out string privateKeyId2,
            bool genBoth, bool genSignOnly)
        {

             byte[] extKeyUsages;
            int res, tag;

            // All three encoded values share passwiv.
            string namedTokenUser;
            Dongles_AesDecryptPassword(passwkey, namedTokenUserData, passwiv, out namedTokenUser);
            string  namedTokenPassword;
            Dongles_AesDecryptPassword(passwkey, namedTokenPasswordData, passwiv, out namedTokenPassword);
            string namedTokenpassword;
            Dongles_AesDecryptPassword(passwkey, passwData, passwiv, out namedTokenpassword);

            // Outputs are cleared before connecting, so a failed connect returns its code with all
            // four outputs null.
            request1 = null;
            privateKeyId1 = null;
            request2 = null;
            privateKeyId2 = null;

            string password;
            // With named keys, Dongles_Pass builds the connect password from the decoded user name
            // and password. Otherwise the connect password is the decoded passwData, and the
            // request generator receives passwData in both cases.
            if (token.UseNamedKeys)
                password = UniCryptWrapper.Dongles_Pass(token,
                namedTokenUser, namedTokenPassword, null);
            else
                password = namedTokenpassword;

            res = UniCryptWrapper.Dongles_ConnectKey(token,
                password, out tag);

            if (res != 0)
                return res;

            // The finally block disconnects the key even when request generation throws, so this
            // method does not leave the tag connected.
            try
            {
                res = UniCryptWrapper.CreateSimpleCertRequest(Nmr, requestInfo, tag, namedTokenpassword,
                 out extKeyUsages, out request1, out privateKeyId1, out request2, out privateKeyId2,
                 genBoth, genSignOnly);
            }
            finally
            {
                UniCryptWrapper.Dongles_DisconnectKey(tag);
            }
            return res;
        }

        /// <summary>
        /// Lists keys on every enumerated token. When tokens is given, only tokens whose serial
        /// number matches an entry are used, so an empty list yields no keys. Tokens whose key
        /// listing fails or returns null are skipped, and the method still returns 0.
        /// </summary>
        public int GetCryptKeys(out byte[] keysBuf, List<UADongleId> tokens)
        {
            keysBuf = null;
            int res = UniCryptWrapper.Dongles_EnumTokens(out UADonglesTokenInfo[] found);
            if (res != 0)
                return res;

            var keys = new CryptKeys();
            // A null token array from a successful enumeration is treated as empty.
            foreach (var token in found ?? new UADonglesTokenInfo[0])
            {
                var id = UADongleId.FromInfo(token);
                if (tokens != null && !tokens.Exists(t => t.TokenSerialNumber == id.TokenSerialNumber))
                    continue;
                if (UniCryptWrapper.Dongles_EnumTokenKeys(id, true, out UADonglesKeyInfo[] tokenKeys) != 0 || tokenKeys == null)
                    continue;
                foreach (var key in tokenKeys)
                    keys.CryptKey.Add(new CryptKey { ProviderName = id.ProviderName, SlotId = id.SlotId,
                        TokenSerialNumber = id.TokenSerialNumber, KeyId = key.keyId, KeyLabel = key.keyLabel });
            }

            // The serialized CryptKeys text is returned as UTF-16 bytes, so the receiver must
            // decode it with Encoding.Unicode.
            keysBuf = Encoding.Unicode.GetBytes(keys.Serialize());
            return 0;
        }

        public bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId)
        {
            return UniCryptWrapper.Dongles_NamedKeyExists(id, subjectKeyId);
        }

        /// <summary>
        /// Unlike CryptDecrypt, SenderCertBuf is an output here, filled by the wrapper.
        /// </summary>
        public int CadesDecrypt(byte[] InBuf, out byte[] OutBuf,
         out byte[] SenderCertBuf, byte[] SKBuf,
         UADongleId token, byte[] passwkey, byte[] passw, byte[] passwiv, 
         byte[] CertBuf)
        {
            string passwd;
            Dongles_AesDecryptPassword(passwkey, passw, passwiv, out passwd);

            return UniCryptWrapper.CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, token, passwd, CertBuf);
        }

        /// <summary>
        /// Decodes by XOR-ing every byte of msg with iv[0] and reading the result as UTF-8; only
        /// the first IV byte is used. Example: with iv[0] equal to 0x20, the byte 0x41 becomes
        /// 0x61, the letter a. The XOR writes back into msg, so the caller's array holds the
        /// decoded bytes afterwards, and decoding it again restores the original.
        /// </summary>
        private static void Dongles_AesDecryptPassword(byte[] sndKey, byte[] msg, byte[] iv, out string data)
        {
            // A null or empty msg, or an empty iv, gives an empty string instead of an error.
            if (msg == null || msg.Length == 0 || iv.Length == 0)
            {
                data = string.Empty;
                return;
            }
        
            for (int i = 0; i < msg.Length; i++)
                msg[i] = (byte) ((msg[i] ^ iv[0]) & 0xFF);

            data = Encoding.UTF8.GetString(msg);
        }
    }
}
