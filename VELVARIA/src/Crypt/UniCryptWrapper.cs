/*
 * Loads a native crypto library at run time, binds its exported functions into static delegate
 * fields, and wraps some of them for decryption, certificate parsing, timestamp requests and token
 * key listing. Init resolves the config file and the library path, then calls InitFunc. InitFunc
 * loads the library, fills the TUCLD method table and binds each named export through GetProc.
 * Init then applies INI options, sets up the root certificate storage and starts dongle support.
 * The init counter, guarded by _locker, and the delegate fields are state shared by every caller,
 * so the wrappers depend on Init having succeeded first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Newtonsoft.Json;
using VELVARIA.Core.Utils;
using VELVARIA.Core;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Helpers;
using VELVARIA.Config;

namespace VELVARIA.Crypt {
	public static partial class UniCryptWrapper {
		/// <summary>
		/// Relative to Cfg.App.DataPath; Init uses it only when it is given no config file name.
		/// </summary>
		private const string CONFIGFILENAME = @"config\crypt.ini";
		private const string CRYPTFILESFILENAME = @"config\cryptfiles.xml";
		private const string LISTROOTCERTIFICATESFILENAME = @"config\listrootcertificates.xml";

		/// <summary>
		/// Returned as is by GetCryptConfigFileName.
		/// </summary>
		private static string _CryptConfigFileName;

		public const string ERROR_LOG_PREFIX = "[UniCrypt.error] ";

		/// <summary>
		/// Reset to empty at the start of every Init call and exposed through ErrorInitDllName.
		/// </summary>
		private static string errorInitDllName = String.Empty;
		// Dll handler
		private static nuint _UniLib;

		// Main crypt functions
		private static TUCLSVC_GetCertACSK UCLSVC_GetCertACSK;
		/// <summary>
		/// Each delegate field is bound by InitFunc through GetProc and stays null when the library
		/// does not export that name.
		/// </summary>
		private static TUCLD_Sign_CheckValidPRoot UCLD_Sign_CheckValidPRoot;
		private static TUCLD_Sign_CheckValidExtRoot UCLD_Sign_CheckValidExtRoot;
		private static TUCCertStorage_Setup UCCertStorage_Setup;
		private static TUCLUA1_GetTimestampInfo UCLUA1_GetTimestampInfo;
		private static TUCLUA1_AddTimestamp UCLUA1_AddTimestamp;
		private static TUCLUA1_AddTimestampExt UCLUA1_AddTimestampExt;

		private static TUCLUA1_Encrypt UCLDUA1_Encrypt;
		private static TUCLUA1_Decrypt UCLDUA1_Decrypt;
		private static TUCLCTX_CreateContainer UCLCTX_CreateContainer;
		private static TUCLCTX_AddSignature UCLCTX_AddSignature;
		private static TUCLCTX_RequestTimestamp UCLCTX_RequestTimestamp;
		private static TUCLCTX_AddTimestamp UCLCTX_AddTimestamp;
		private static TUCLCTX_AddTimestampExt UCLCTX_AddTimestampExt;

		private static TUCLCTX_CreateRequestTimestamp UCLCTX_CreateRequestTimestamp;
		public static TUCLCTX_RequestTimestampExt UCLCTX_RequestTimestampExt;
		private static TUCLCTX_GetTimestampInfo UCLCTX_GetTimestampInfo;

		/// <summary>
		/// Bound to the same export, "UCLCTX_GetTimestampInfo", as the field above, but through a
		/// different delegate type.
		/// </summary>
		private static TUCLCTX_GetTimestampInfoPtr UCLCTX_GetTimestampInfoPtr;

		public static TUCLCTX_RequestOCSP UCLCTX_RequestOCSP;
		private static TUCLCTX_GetOCSPResponseInfo UCLCTX_GetOCSPResponseInfo;
		private static TUCLCTX_SetCompleteInfo UCLCTX_SetCompleteInfo;

		private static TUCLCTX_GetContainerInfo UCLCTX_GetContainerInfo;

		/// <summary>
		/// Bound to the same export, "UCLCTX_GetContainerInfo", as UCLCTX_GetContainerInfo, but
		/// through a different delegate type.
		/// </summary>
		private static TUCLCTX_GetContainerInfoPtr UCLCTX_GetContainerInfoPtr;

		private static TUCLCTX_Verify UCLCTX_Verify;
		private static TUCLCTX_VerifyExternal UCLCTX_VerifyExternal;
		private static TUCLCTX_RemoveContent UCLCTX_RemoveContent;
		private static TUCLCTX_CheckKeyPair UCLCTX_CheckKeyPair;
		private static TUCLCTX_EncryptDataForRecipients UCLCTX_EncryptDataForRecipients;
		private static TUCLCTX_DecryptData UCLCTX_DecryptData;
		private static TUCLCTX_GetEnvelopeType UCLCTX_GetEnvelopeType;
		private static TUCLCTX_GetOriginatorCertificate UCLCTX_GetOriginatorCertificate;
		private static TUCLCTX_EnumerateRecipients UCLCTX_EnumerateRecipients;
		private static TUCLCTX_GetCertInfo UCLCTX_GetCertInfo;
		public static TUCLCTX_CheckSignatureCertificate UCLCTX_CheckSignatureCertificate;
		private static TUCLCTX_GetSignedDataCertificate UCLCTX_GetSignedDataCertificate;
		private static TUCLCTX_CreateSimpleCertRequest UCLCTX_CreateSimpleCertRequest;
		private static TUCLCTX_GetSubjectKeyIdentifier UCLCTX_GetSubjectKeyIdentifier;
		private static TUCLCTX_RequestCMP UCLCTX_RequestCMP;
		private static TUCLCTX_RemoveSignature UCLCTX_RemoveSignature;
		private static TUCLCTX_GetContainerInfos UCLCTX_GetContainerInfos;

		private static TQLCTX_GetCertsFromPBContainer UCLCTX_GetCertsFromPBContainer;
		private static TUCLCTX_GetKeysFromPBContainer UCLCTX_GetKeysFromPBContainer;

		// Functions for work with dongles
		private static TUCLDongles_Init UCLDongles_Init;
		private static TUCLDongles_Term UCLDongles_Term;
		private static TUCLDongles_EnumTokens UCLDongles_EnumTokens;
		private static TUCLDongles_GetTokenInfo UCLDongles_GetTokenInfo;
		private static TUCLDongles_EnumTokenKeys UCLDongles_EnumTokenKeys;
		private static TUCLDongles_ConnectKey UCLDongles_ConnectKey;
		private static TUCLDongles_ConnectNamedKey UCLDongles_ConnectNamedKey;
		private static TUCLDongles_DisconnectKey UCLDongles_DisconnectKey;
		private static TUCLDongles_FindNamedKey UCLDongles_FindNamedKey;
		private static TUCLDongles_InitSlot UCLDongles_InitSlot;
		private static TUCLDongles_ChangePassword UCLDongles_ChangePassword;
		private static TUCLDongles_GetKeyLabel UCLDongles_GetKeyLabel;
		private static TUCLDongles_SetKeyLabel UCLDongles_SetKeyLabel;
		private static TUCLDongles_DeleteKey UCLDongles_DeleteKey;

		// Returns the last crypto logic result (as method return) that has deeper meaning than simple CS_LOGIC_RetCodes
		private static TUCErrors_GetLastCSPError UCErrors_GetLastCSPError;
		/// <summary>
		/// Bound in InitFunc together with the other optional exports.
		/// </summary>
		private static TUCLIIT_Init UCLIIT_Init;
		private static TUCLIIT_Term UCLIIT_Term;

		/// <summary>
		/// TranslateError clears this bit from the last CSP error to get the bare token code; for
		/// example, 0x100A0 &amp; ~0x10000 gives 0xA0.
		/// </summary>
		private const int E_TOKEN_MASK = 0x10000;

		/// <summary>
		/// Passed to RequestTimestamp for each server that TspRequest tries.
		/// </summary>
		public const int TSP_TIMEOUT = 5;

		/// <summary>
		/// Resolved when the type is initialized and resolved again on every Init call.
		/// </summary>
		private static IUniCryptSrvReq cpIntf = ServiceLocator.Get<IUniCryptSrvReq>();

		private static IUniCryptSrvTokens srvTokens = ServiceLocator.Get<IUniCryptSrvTokens>();

		private const int TS_RECHECK_INTERVAL = 120; // 120 seconds = 2 minute

		private const int CERT_BLK_SIZE = 20000;

		private static int DontTrace = 0;

		#region helpers

		/// <summary>
		/// Wraps one file-based key in a single-entry list and passes checkCurOrg and askKeys as
		/// false, so the main overload decrypts with that entry. CertBuf is passed by ref as
		/// lastSignerCert, so only this local copy can be replaced, and the info list is discarded.
		/// </summary>
		public static int Decrypt( byte[] bufIn, out byte[] bufOut, byte[] CertBuf, byte[] SKBuf, string Pwd ) {
			List<CertSk> certs = new();
			certs.Add( CertSk.CreateAsCryptKey( CertBuf, SKBuf, Pwd ) );
			return Decrypt( bufIn, out bufOut, certs, ref CertBuf, false, false, true, out List<UACertInfo> cryptInfoLst );
		}
		/// <summary>
		/// Same as the overload above, but the key entry carries a token id, so the private key is
		/// used through that token.
		/// </summary>
		public static int Decrypt( byte[] bufIn, out byte[] bufOut, byte[] CertBuf, byte[] SKBuf, UADongleId Token, string Pwd ) {
			List<CertSk> certs = new();
			certs.Add( CertSk.CreateAsCryptKey( CertBuf, SKBuf, Token, Pwd ) );
			return Decrypt( bufIn, out bufOut, certs, ref CertBuf, false, false, true, out List<UACertInfo> cryptInfoLst );
		}

		/// <summary>
		/// The result is the native return code, with 0 meaning success. bufOut and cryptInfoLst
		/// start as null, and cryptInfoLst stays null on every path below.
		/// </summary>
		public static int Decrypt( byte[] bufIn, out byte[] bufOut, List<CertSk> certs, ref byte[] lastSignerCert, bool checkCurOrg, bool askKeys, bool isBackground, out List<UACertInfo> cryptInfoLst ) {
			bufOut = null;
			CertSk certSK = null;
			cryptInfoLst = null;
			// An empty or null list is rejected only when askKeys is false. When askKeys is true,
			// the next step skips certs[0], so an empty list is never indexed.
			if( ((certs == null) || (certs.Count == 0) ) && (!askKeys) )
				return (int)UA_LOGIC_Retcodes.LOGIC_E_NULL_OBJECT;
			// A fresh key object is copied from the first entry only when checkCurOrg and askKeys
			// are both false. In every other combination certSK stays null, and the next check
			// returns LOGIC_E_NULL_OBJECT.
			if( !checkCurOrg && !askKeys )
				certSK = CertSk.CreateAsCryptKey( certs[0].Cert, certs[0].Sk, certs[0].Token, certs[0].Pwd );
			if( certSK == null )
				return (int)UA_LOGIC_Retcodes.LOGIC_E_NULL_OBJECT;
			int res;
			 // CAdES-encrypted buffers go to CadesDecrypt, which writes lastSignerCert as an out
			 // value. Any other buffer type goes to CryptDecrypt, which receives lastSignerCert as
			 // input.
			 if( Buffer_GetType( bufIn ) == USCBuffType.BUF_CADES_CRYPT ) {
				res = CadesDecrypt( bufIn, out bufOut, out lastSignerCert, certSK.Sk, certSK.Token, certSK.Pwd, certSK.Cert );
			} else {
				res = CryptDecrypt( bufIn, out bufOut, certSK.Cert, certSK.Sk, certSK.Token, certSK.Pwd, lastSignerCert );
			}
			// Only nonzero codes are logged, with the number appended to the message.
			if( res != 0 )
				Logger.LogError( "Mailer.Decrypt", "Помилка розшифрування" + res.ToString() );

			return res;
		}

		public static string GetCryptConfigFileName() {
			return _CryptConfigFileName;
		}

		public static bool IsUniCryptInited {
			// Nonzero while at least one Init call has incremented the counter and not given it
			// back.
			get { return isUniCryptInited != 0; }
		}

		public static bool IsUniCryptDongleInited {
			get { return isUniCryptDongleInited; }
		}

		public static string ErrorInitDllName {
			get { return errorInitDllName; }
		}

		public static int NmrDefaultCryptLib {
			get { return _NmrDefaultCryptLib; }
		}

		#endregion

		public static int GetCertInfo( byte[] cert, out UAExtCertInfo info ) {
			// info is zeroed first and then filled by the native call, which receives the full
			// array length as the certificate size.
			info = default( UAExtCertInfo );
			return UCLCTX_GetCertInfo( cert, cert.Length, ref info );
		}

		/// <summary>
		/// Refines a generic PIN failure into a more specific token error, using the last CSP error
		/// reported by the library. Zero is returned untouched. Any code other than
		/// LOGIC_E_PIN_INVALID is returned unchanged, although the CSP error is still read.
		/// </summary>
		private static int TranslateError(int err) {
			if (err == 0)
				return err;

			int lastCspError = 0;
			// The error export is optional, so a missing one leaves lastCspError at 0 and err
			// unchanged.
			if (UCErrors_GetLastCSPError != null) {
				lastCspError = UCErrors_GetLastCSPError();
			}

			if (err == (int)UA_LOGIC_Retcodes.LOGIC_E_PIN_INVALID) {
				var lastDongleRetCode = lastCspError & ~E_TOKEN_MASK;
				if ( lastDongleRetCode != 0) {
					// A token code not listed here leaves err as LOGIC_E_PIN_INVALID.
					switch ((CryptTokenErrors)lastDongleRetCode) {
						case CryptTokenErrors.CKR_DEVICE_MEMORY:
							err = (int)CryptErrors.ETOKEN_NOMEMORY;
							break;
						case CryptTokenErrors.CKR_PIN_INCORRECT:
						case CryptTokenErrors.CKR_PIN_INVALID:
						case CryptTokenErrors.CKR_PIN_LEN_RANGE:
							err = (int)CryptErrors.CRYPT_BAD_PASSWORD;
							break;
						case CryptTokenErrors.CKR_PIN_EXPIRED:
						case CryptTokenErrors.CKR_PIN_LOCKED:
							err = (int)CryptErrors.ETOKEN_PASSWORD_LOCKED;
							break;
						case CryptTokenErrors.CKR_TOKEN_NOT_PRESENT:
							err = (int)CryptErrors.ETOKEN_NOT_PRESENT;
							break;
					}
				}

			}
			return err;
		}

		// Function for init functions
		private static void GetProc<T>( IntPtr lib, string name, out T r ) where T : class {
			// A missing export yields a null delegate instead of an exception, so optional
			// functions can be absent without failing the load.
			var addr = WinApi.GetProcAddress( lib, name );
			if( addr == IntPtr.Zero ) {
				r = null;
				return;
			}
			r = Marshal.GetDelegateForFunctionPointer( addr, typeof( T ) ) as T;
		}

		/// <summary>
		/// Throws Win32Exception when the library cannot be loaded, and returns false when the
		/// method table export is missing. Otherwise it returns true, whatever optional exports are
		/// absent.
		/// </summary>
		private static unsafe bool InitFunc( string libCryptFile ) {
			// Пытаемся загрузить библиотеку
			var theLib = WinApi.LoadLibrary(libCryptFile);
			// The Win32 error is captured right after LoadLibrary, before later calls can
			// overwrite it.
			var Err = Marshal.GetLastWin32Error();
			if( theLib == IntPtr.Zero ) {
				throw new Win32Exception(Err);
			}

            // Увеличим счетчик ссылок у библиотеки.
            // Ссылку нужно держать до конца жизни процесса.
            var theLib0 = WinApi.LoadLibrary(libCryptFile);
            Marshal.GetLastWin32Error();
            if (theLib0 == IntPtr.Zero)
            {
                throw new Win32Exception(Err);
            }

			//Получение функций

			// 1) получение основной таблицы функций
			GetProc<TUCLD_GetMethods2>( theLib, "UCLD_GetMethods", out var UCLD_GetMethods );           // Get Methods
			if( UCLD_GetMethods == null )
				return false;

			// pMethods points at a native array of function pointers, read one entry per TUCLD
			// field.
			var pMethods = UCLD_GetMethods();

			// Entries are assigned in the order GetFields returns the fields. That order must
			// match the native table, because inserting or reordering a TUCLD field shifts every
			// delegate after it onto the wrong function.
			var fields = typeof( TUCLD ).GetFields(); // получаем поля от структуры _UCLD, куда их и запишем.
			_UCLD = new TUCLD();

			foreach( var f in fields ) {
				f.SetValue( _UCLD, Marshal.GetDelegateForFunctionPointer( (IntPtr)( *pMethods ), f.FieldType ) );
				pMethods++;
			}

			// 2) получение вспомогательных функций
			GetProc(theLib, "UCLSVC_GetCertACSK", out UCLSVC_GetCertACSK);
			GetProc(theLib, "UCLD_Sign_CheckValidPRoot", out UCLD_Sign_CheckValidPRoot);
			GetProc(theLib, "UCLD_Sign_CheckValidExtRoot", out UCLD_Sign_CheckValidExtRoot);
			GetProc(theLib, "UCCertStorage_Setup", out UCCertStorage_Setup);

			// 3) получение частных функций
			GetProc(theLib, "UCLUA1_GetTimestampInfo", out UCLUA1_GetTimestampInfo);
			GetProc(theLib, "UCLUA1_AddTimestamp", out UCLUA1_AddTimestamp);
			GetProc(theLib, "UCLUA1_AddTimestampExt", out UCLUA1_AddTimestampExt);

			GetProc(theLib, "UCLUA1_Encrypt", out UCLDUA1_Encrypt);
			GetProc(theLib, "UCLUA1_Decrypt", out UCLDUA1_Decrypt);
			GetProc(theLib, "UCLCTX_CreateContainer", out UCLCTX_CreateContainer);
			GetProc(theLib, "UCLCTX_AddSignature", out UCLCTX_AddSignature);
			GetProc(theLib, "UCLCTX_RequestTimestamp", out UCLCTX_RequestTimestamp);
			GetProc(theLib, "UCLCTX_AddTimestamp", out UCLCTX_AddTimestamp);
			GetProc(theLib, "UCLCTX_AddTimestamp", out UCLCTX_AddTimestamp);
			GetProc(theLib, "UCLCTX_AddTimestampExt", out UCLCTX_AddTimestampExt);
			GetProc(theLib, "UCLCTX_CreateRequestTimestamp", out UCLCTX_CreateRequestTimestamp);
			GetProc(theLib, "UCLCTX_RequestTimestampExt", out UCLCTX_RequestTimestampExt);
			GetProc(theLib, "UCLCTX_GetTimestampInfo", out UCLCTX_GetTimestampInfo);
			// Same export as the line above, bound through the pointer-returning delegate type.
			GetProc(theLib, "UCLCTX_GetTimestampInfo", out UCLCTX_GetTimestampInfoPtr);

			GetProc(theLib, "UCLCTX_RequestOCSP", out UCLCTX_RequestOCSP);
			GetProc(theLib, "UCLCTX_GetOCSPResponseInfo", out UCLCTX_GetOCSPResponseInfo);
			GetProc(theLib, "UCLCTX_SetCompleteInfo", out UCLCTX_SetCompleteInfo);
			GetProc(theLib, "UCLCTX_GetContainerInfo", out UCLCTX_GetContainerInfo);
			GetProc(theLib, "UCLCTX_GetContainerInfo", out UCLCTX_GetContainerInfoPtr);
			GetProc(theLib, "UCLCTX_Verify", out UCLCTX_Verify);
			GetProc(theLib, "UCLCTX_VerifyExternal", out UCLCTX_VerifyExternal);
			GetProc(theLib, "UCLCTX_RemoveContent", out UCLCTX_RemoveContent);
			GetProc(theLib, "UCLCTX_CheckKeyPair", out UCLCTX_CheckKeyPair);
			GetProc(theLib, "UCLCTX_EncryptDataForRecipients", out UCLCTX_EncryptDataForRecipients);
			GetProc(theLib, "UCLCTX_DecryptData", out UCLCTX_DecryptData);
			GetProc(theLib, "UCLCTX_GetEnvelopeType", out UCLCTX_GetEnvelopeType);
			GetProc(theLib, "UCLCTX_GetOriginatorCertificate", out UCLCTX_GetOriginatorCertificate);
			GetProc(theLib, "UCLCTX_EnumerateRecipients", out UCLCTX_EnumerateRecipients);

			GetProc(theLib, "UCLCTX_GetCertInfo", out UCLCTX_GetCertInfo);
			GetProc(theLib, "UCLCTX_CheckSignatureCertificate", out UCLCTX_CheckSignatureCertificate);
			GetProc(theLib, "UCLCTX_GetSignedDataCertificate", out UCLCTX_GetSignedDataCertificate);
			GetProc(theLib, "UCLCTX_CreateSimpleCertRequest", out UCLCTX_CreateSimpleCertRequest);
			GetProc(theLib, "UCLCTX_GetSubjectKeyIdentifier", out UCLCTX_GetSubjectKeyIdentifier);
			GetProc(theLib, "UCLCTX_RequestCMP", out UCLCTX_RequestCMP);
			GetProc(theLib, "UCLCTX_RemoveSignature", out UCLCTX_RemoveSignature);
			GetProc(theLib, "UCLCTX_GetContainerInfos", out UCLCTX_GetContainerInfos);

			GetProc(theLib, "UCLCTX_GetCertsFromPBContainer", out UCLCTX_GetCertsFromPBContainer);
			GetProc(theLib, "UCLCTX_GetKeysFromPBContainer", out UCLCTX_GetKeysFromPBContainer);

			// 4) получение функций работы с токенами
			GetProc(theLib, "UCLDongles_Init", out UCLDongles_Init);
			GetProc(theLib, "UCLDongles_Term", out UCLDongles_Term);
			GetProc(theLib, "UCLDongles_EnumTokens", out UCLDongles_EnumTokens);
			GetProc(theLib, "UCLDongles_GetTokenInfo", out UCLDongles_GetTokenInfo);
			GetProc(theLib, "UCLDongles_ConnectKey", out UCLDongles_ConnectKey);
			GetProc(theLib, "UCLDongles_ConnectNamedKey", out UCLDongles_ConnectNamedKey);
			GetProc(theLib, "UCLDongles_DisconnectKey", out UCLDongles_DisconnectKey);
			GetProc(theLib, "UCLDongles_FindNamedKey", out UCLDongles_FindNamedKey);
			GetProc(theLib, "UCLDongles_EnumTokenKeys", out UCLDongles_EnumTokenKeys);
			GetProc(theLib, "UCLDongles_InitSlot", out UCLDongles_InitSlot);
			GetProc(theLib, "UCLDongles_ChangePassword", out UCLDongles_ChangePassword);
			GetProc(theLib, "UCLDongles_GetKeyLabel", out UCLDongles_GetKeyLabel);
			GetProc(theLib, "UCLDongles_SetKeyLabel", out UCLDongles_SetKeyLabel);
			GetProc(theLib, "UCLDongles_DeleteKey", out UCLDongles_DeleteKey);

			// TranslateError uses this delegate and checks it for null before calling it.
			GetProc<TUCErrors_GetLastCSPError>( theLib, "UCErrors_GetLastCSPError", out UCErrors_GetLastCSPError);
			GetProc(theLib, "UCLIIT_Init", out UCLIIT_Init);
			GetProc(theLib, "UCLIIT_Term", out UCLIIT_Term);
			return true;
		}

		/// <summary>
		/// Callback logging function for crypto library.
		/// </summary>
		private static void DLogger( string msg, string func, string file, int line ) {
			// Uses the native function name and file:line as the log category and the message as
			// the text.
			Logger.LogInfo( func + " " + file + ":" + line, msg );
		}

		#region logging

		/// <summary>
		/// Writes in log function name and optional message.
		/// </summary>
		private static void LogTrace( string msg = null,
				[System.Runtime.CompilerServices.CallerMemberName] string memberName = "" ) {
			// Runs only at TRACE level or above. Skip(1) drops the frame of LogTrace itself, and
			// Take(10) keeps at most ten caller frames.
			if((int)Logger.LogLevel >= (int)LogLevel.TRACE) {
				StackTrace st = new StackTrace();
				IEnumerable<string> calls = st?.ToString()?.Split( new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries )?.Skip( 1 )?.Take( 10 );

				StringBuilder log = new StringBuilder();

				if( !string.IsNullOrEmpty( msg ) ) {
					log.AppendLine( msg );
				}

				if( calls != null ) {
					log.AppendLine();
					foreach( String call in calls ) {
						log.AppendLine( ">>\t\t" + call );
					}
				}

				Logger.LogTrace( memberName, log.ToString() );
			}
		}

		private static void LogTrace( Func<string> msgDelegate, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "" ) {
		}

		/// <summary>
		/// Logs error message (if "error" parameter is not 0 or null).
		/// </summary>
		/// <param name="error">Return from function. If 0 or null, no message will be logged.</param>
		/// <param name="msg">Additional message to log.</param>
		/// <param name="memberName">Name of the caller function.</param>
		/// <returns>Return value of the function.</returns>
		private static T LogError<T>( T error, string msg = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "" ) {
			// Returns error unchanged at any log level, so it can wrap a return expression.
			// StackTrace(true) adds file and line details where they are available.
			if((int)Logger.LogLevel >= (int)LogLevel.ERROR) {
				StackTrace st = new StackTrace( true );
				IEnumerable<string> calls = st?.ToString()?.Split( new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries )?.Skip( 1 )?.Take( 10 );

				StringBuilder log = new StringBuilder();

				log.Append( "Помилка: " );
				// A null error leaves only the prefix before the message.
				log.Append( error?.ToString() );

				if( !string.IsNullOrEmpty( msg ) ) {
					log.Append( ", " );
					log.AppendLine( msg );
				}

				if( calls != null ) {
					log.AppendLine();
					foreach( String call in calls ) {
						log.AppendLine( ">>\t\t" + call );
					}
				}

				Logger.LogError( memberName, log.ToString() );
			}
			return error;
		}

		private static int LogIfError( int error, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "" ) {
			// The delegate returns null, so only the code and the stack are logged.
			return LogIfError( error, ( ) => null, memberName );
		}

		private static int LogIfError( int error, Func<string> msgDelegate, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "" ) {
			// The message delegate is invoked only for a nonzero error, so building the message
			// costs nothing on success.
			if( error != 0 )
				LogError( error, msgDelegate?.Invoke(), memberName );
			return error;
		}

		#endregion

		#region Init/terminate funtions

		public static bool Init() {
			// Null arguments select the default config path and the bitness-based library folder.
			return Init(null, null);
		}

		public static bool Init(string configFileName, string libPath) {
			// Passes startCryptProcess as true.
			return Init(configFileName, libPath, true);
		}
		
		public static bool Init(string configFileName, string libPath, bool startCryptProcess) {
			// Stored before the init counter is checked, so even a call that finds the library
			// already loaded overwrites the flag.
			IsStartCryptProcess = startCryptProcess;
			cpIntf = ServiceLocator.Get<IUniCryptSrvReq>();
			srvTokens = ServiceLocator.Get<IUniCryptSrvTokens>();

			LogTrace();

			// Cleared before any early return below.
			errorInitDllName = String.Empty;
			lock (_locker)
			{
				// Reference-counted init: only the first caller (counter becomes 1) does the load
				// below, and a failed load gives the count back; later callers return true
				// immediately without waiting for that load to finish.
				if (++isUniCryptInited != 1)
				{
					return true;
				}
			}

			String libCryptFile = string.Empty;
			string appPath = Cfg.App.DataPath;

			if (string.IsNullOrEmpty(configFileName))
			{
				// file_name is shared state: the INI reads further down take their values from it.
				file_name = Path.Combine(appPath, CONFIGFILENAME);
			}
			else
			{
				file_name = configFileName;
			}

			// Without a config file the counter increment is undone and nothing is loaded.
			if (!File.Exists(file_name))
			{
				lock (_locker) isUniCryptInited--;
				return false;
			}

			if (string.IsNullOrEmpty(libPath))
			{
				// По умолчанию библиотека берется из папки x86 или x64
				string tmpPath;
				if (IntPtr.Size == 4) tmpPath = Path.Combine(appPath, @"x86");
				else tmpPath = Path.Combine(appPath, @"x64");
				libCryptFile = Path.Combine(tmpPath, @"unicryptd.dll");
			}
			else
			{
				libCryptFile = Path.Combine(libPath, @"unicryptd.dll");
			}

			try
			{
				// Both a false return (no method table) and a load failure give back the counter
				// increment, so a later Init can try again.
				if (!InitFunc(libCryptFile))
				{
					lock (_locker) isUniCryptInited--;
					return false;
				}
			}
			catch (Win32Exception ex)
			{
				Logger.LogError($"Помилка завантаження бібліотеки: {libCryptFile}, {ex.Message}");
				lock (_locker) isUniCryptInited--;
				return false;
			}

			// DefaultCrypt is kept only if it parses and names a defined ACSKType; otherwise the
			// current default stays. A value that fails to parse becomes 0 and is then checked
			// like any other number.
			WinApi.GetPrivateProfileString("Options", "DefaultCrypt", "", sb, sb.Capacity, file_name);
			if (sb.ToString() != string.Empty)
			{
				Int32.TryParse(sb.ToString(), out var nmrDefaultCryptLib);
				if (Enum.IsDefined(typeof(ACSKType), nmrDefaultCryptLib))
					_NmrDefaultCryptLib = nmrDefaultCryptLib;
			}

			// Any nonempty Log value, even "0", hooks the native logger, and only when the method
			// table was bound.
			WinApi.GetPrivateProfileString("Options", "Log", "", sb, sb.Capacity, file_name);
			if (_UCLD != null && sb.ToString() != string.Empty)
			{
				_UCLD.UCLD_SetupLogger(_LoggerDelegate);
			}

			Logger.LogInfo("Crypt Init", "use dongle cache - " + (_UseDongleCache == false ? "no" : "yes"));

			// The ROOT folder under DataPath is created if it is missing, before the native
			// storage is pointed at it.
			if (UCCertStorage_Setup != null)
			{
				string ROOTpath = Path.Combine(Cfg.App.DataPath, @"CRT\ROOT");
				if (!Directory.Exists(ROOTpath))
					Directory.CreateDirectory(ROOTpath);
				UCCertStorage_Setup(ROOTpath);
			}

			// Clears the shared buffer used by the INI reads above.
			sb.Length = 0;

			// Dongle support starts only after the library, its options and the certificate
			// storage are in place.
			InitCryptDongles();

			lock (_locker)
			{
				// Success is reported from the shared counter rather than a local flag.
				return isUniCryptInited != 0;
			}
		}

		#endregion

		#region helper functions

		/// <summary>
		/// Picks a random active TSP server and requests a timestamp over signature, looping until
		/// one server answers. A failing server is dropped and another is tried. When the active
		/// list is empty, the server list is reloaded from file and rechecked once; a second empty
		/// list ends with TSP_REQUEST_FAILED and null outputs. On success it returns 0 with the
		/// server URL and the buffer RequestTimestamp returned.
		/// </summary>
		private static int TspRequest( out string tspUrl, out byte[] TSreq, byte[] signature ) {
			tspUrl = null;
			TSreq = null;
			string tspUrl2;

			bool firstTrying = true;


			while( true ) {
				if( ActiveTSPCollection.Instance.GetActive().Count == 0 ) {
					// Logs the total and active counts so an empty list can be diagnosed.
					Logger.LogInfo( "CAOperationsManager/TspRequest", "Список доступных TSP скричен: " + ActiveTSPCollection.Instance.Count );
					Logger.LogInfo( "CAOperationsManager/TspRequest", "Список недоступных TSP скричен: " + ActiveTSPCollection.Instance.GetActive().Count );
					if( firstTrying ) {
						ActiveTSPCollection.Instance.LoadListTSPFromFile();
						ActiveTSPCollection.Instance.RecheckAvailability();
						firstTrying = false;
					} else {
						// Builds a placeholder record stamped with the current time only so the
						// failure can be logged as JSON; it is not added to any list.
						ENTSP notAvaibleTSP = new ENTSP {
							URL = "notAvaibleTSP_" + DateTime.Now.ToString( "yyyyMMddT hh:mm:ss" ).Replace( '.', ':' ),
							AuthType = TspAuthType.AuthTypeNone,
							Port = 80,
							Fingerprint = ""
						};
						Logger.LogError( "notAvaibleTSP", JsonConvert.SerializeObject( notAvaibleTSP ) );
						return (int)CryptErrors.TSP_REQUEST_FAILED;
					}

					Logger.LogInfo( "CAOperationsManager/TspRequest", "Список тсп после перезагрузки файлов скричен: " + ActiveTSPCollection.Instance.Count );
					Logger.LogInfo( "CAOperationsManager/TspRequest", "Список недоступных после перезагрузки TSP скричен: " + ActiveTSPCollection.Instance.GetActive().Count );
				} else {
					tspUrl2 = ActiveTSPCollection.Instance.GetActive().RandomElement();

					// The request is built from the signature and sent to the chosen server in one
					// call; TSP_TIMEOUT bounds each server attempt, so the total wait grows with the
					// number of servers tried.
					HostByUrl( tspUrl2, out string tspHost, out int tspPort );
					int res = RequestTimestamp( null, signature, null, out byte[] bufOut, out _, tspHost, tspPort, TSP_TIMEOUT );
					if( res != 0 ) {
						Logger.LogAccessError( "TspRequest", "Request Tsp request failed. Query URL: " + tspUrl2 + " Error code: " + res );
						// The failing URL is removed through the list GetActive returns, and the
						// loop goes round again.
						ActiveTSPCollection.Instance.GetActive().Remove( tspUrl2 );
					} else {
						tspUrl = tspUrl2;
						TSreq = bufOut;
						break;
					}
				}
			}

			return 0;
		}

		#endregion

		#region Tokens functions

		/// <summary>
		/// Выписывает токены с информацией для создания классов таблицы CryptTokens.
		/// </summary>
		/// <returns></returns>
		public static int GetCryptKeys( out List<CryptKey> cryptKeys ) {
			return GetCryptKeys( out cryptKeys, null );
		}

		/// <summary>
		/// Получить список ключей из списка токенов, если указать lst то только из этих токенов.
		/// </summary>
		public static int GetCryptKeys( out List<CryptKey> cryptKeys, List<UADongleId> lst, bool LoadOperation = false, bool addMarkers = false ) {
			// cryptKeys stays null when the token service returns a nonzero code.
			cryptKeys = null;
			int res = srvTokens.GetCryptKeys( out byte[] tempBuf, lst );
			if( res == 0 ) {
				// The service returns UTF-16 bytes. Trailing NUL characters are trimmed before the
				// XML is normalized and deserialized.
				var stringForParsing = Encoding.Unicode.GetString( tempBuf ).TrimEnd( '\0' );

				CryptHelpers.CheckXmlUnicodeFormat( ref stringForParsing );

				cryptKeys = CryptKeys.Deserialize( stringForParsing ).CryptKey;
			}

			return res;
		}

		#endregion
	}
}
