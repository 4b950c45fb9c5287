/*
 * Sets up and tears down a native crypto library and its dongle support, stages the library files
 * into a temp folder keyed to the data path, and produces signatures, timestamps and random bytes
 * through it. InitCryptDongles runs the native and dongle initialisation on a background thread
 * under _lockerInit, and can copy the libraries and launch a helper process from the staged
 * folder. Terminate and TerminateForce undo this under _locker and kill helper processes found in
 * that folder. isUniCryptInited must already be positive before dongle setup runs, and _lockerInit
 * also serialises every signature so none can run while initialisation is in progress. The public
 * MakeSign overloads all end in one private worker, and Timestamp_MakeP tries candidate TSP hosts
 * in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Resources;
using System.Text;
using System.Media;
using System.Xml;
using System.Drawing.Imaging;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;
using System.Threading;

using VELVARIA;
using VELVARIA.Core.Utils;
using Microsoft.Win32;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Cript;
using System.Linq;
using System.IO;

namespace VELVARIA.Crypt
{
    public static partial class UniCryptWrapper
    {
        public static void InitCryptDongles()
		{
            // Returns when no base initialisation is counted or dongles are already set up; the
            // flag is checked again inside the lock because two callers can both pass here before
            // either thread has finished.
            if (isUniCryptInited == 0 || isUniCryptDongleInited)
			{
				return;
			}
			// The thread object is always created and stored, but it only runs when the check
			// below allows it.
			loadInitDongles = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
			{
				try
				{

					lock (_lockerInit)
					{
						// Second check under _lockerInit, so only one thread performs the native
						// initialisation.
						if (isUniCryptDongleInited)
						{
							return;
						}
						// sb receives text from the native init call and is saved as
						// errorInitDllName whether or not the call succeeded.
						int ret_code = _UCLD.UCLD_InitF(file_name, sb, sb.Capacity, out _UniLib, IntPtr.Zero);
						errorInitDllName = sb.ToString();
						if (ret_code == 0)
						{
							int initRetCode;
							ret_code = Dongles_Init(out initRetCode);
							// The optional UCLIIT_Init hook runs only after both the library and
							// the dongles have initialised.
							if (ret_code == 0 && UCLIIT_Init != null)
								UCLIIT_Init();
						}
						// A failure in either step gives back one count of isUniCryptInited, under
						// the same _locker that Terminate uses.
						if (ret_code != 0)
						{
							lock (_locker)
							{
								isUniCryptInited -= 1;
							}
						}
						else
						{
							string cryptDir;
							if (IsStartCryptProcess)
							{
								// With the default copyCrypt true, this stages the libraries and
								// kills old helpers before the path is returned.
								cryptDir = GetCryptDir();
								try
								{
									if (cryptDir != null)
									{
										// Any helper already running from this folder is killed so
										// that only the newly launched one remains; each launch
										// passes a fresh GUID in braces format as its argument.
										KillUnicrypt(cryptDir);
										using (var process = Process.Start(System.IO.Path.Combine(cryptDir, "UniCryptC.exe"), "-GUID:" + Guid.NewGuid().ToString("B")))
										{
											// Only the id is kept; disposing the Process object
											// does not stop the process.
											_UniCryptCPId = process.Id;
										}
									}
								}
								catch (Exception e)
								{
									// A staging or launch failure is logged with the folder and
									// data path, but initialisation still counts as successful.
									Logger.LogException(e);
									Logger.LogInfo("cryptDir=" + cryptDir + " DataPath=" + Cfg.App.DataPath);
								}
							}

							_CryptConfigFileName = file_name;
						}

						// Set even when initialisation failed, so later calls return at the first
						// check and do not retry.
						isUniCryptDongleInited = true;
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}));
			if (!MainData.NoUseTokenMode)
			{
				// Background thread, so it does not keep the application alive at exit.
				loadInitDongles.IsBackground = true;
				loadInitDongles.Start();
			}
		}

		/// <summary>
		/// Folder name is "UCRYPT" plus an MD5 hash of DataPath, so each data path has its own
		/// folder and repeated runs reuse it. With copyCrypt false nothing on disk is touched and
		/// only the path is computed, which is how the terminate methods locate it. Returns the x64
		/// or x86 subfolder that matches the process bitness, or null on any exception.
		/// </summary>
		private static string GetCryptDir(bool copyCrypt = true)
        {
			try
			{
				var tempPath = Path.Combine(Path.GetTempPath(), "UCRYPT" + VELVARIAMD5.ComputeHashString(Cfg.App.DataPath));
				if (copyCrypt && Directory.Exists(tempPath))
					KillUnicrypt(tempPath);
				if (copyCrypt)
					CopyCryptLibs(tempPath);
				return Environment.Is64BitProcess ? Path.Combine(tempPath, "x64") : Path.Combine(tempPath, "x86");
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Reads a list of file names from the XML list file in DataPath (child nodes of a root
		/// "files" element, each with a "name" attribute) and copies those files from the bitness
		/// subfolder of DataPath into the matching subfolder here. The CRT and rootcert trees are
		/// copied only when the list is non-empty. Source files that are missing are skipped, and
		/// every exception is swallowed, so a run can leave only part of the files copied.
		/// </summary>
		private static void CopyCryptLibs(string baseDestDir)
		{
			var baseSrcDir = Cfg.App.DataPath;
			var libListFile = Path.Combine(Cfg.App.DataPath, CRYPTFILESFILENAME);
			try
			{
				if (File.Exists(libListFile))
				{
					var list = new List<string>();
					var doc = new XmlDocument();
					XmlUtils.Load(doc, libListFile);
					var fileNode = doc.SelectSingleNode("files");
					if (fileNode != null && fileNode.HasChildNodes)
						foreach (XmlNode child in fileNode)
						{
							// Nodes without a name attribute are ignored.
							if (child.Attributes != null && child.Attributes["name"] != null)
								list.Add(child.Attributes["name"].Value);
						}
					if (list.Count > 0)
					{
						string destDir;
						if (Environment.Is64BitProcess)
							destDir = Path.Combine(baseDestDir, "x64");
						else
							destDir = Path.Combine(baseDestDir, "x86");
						if (!Directory.Exists(destDir))
							Directory.CreateDirectory(destDir);

						string srcFile = string.Empty;
						string destFile = string.Empty;
						var srcDir = string.Empty;
						if (Environment.Is64BitProcess)
							srcDir = Path.Combine(baseSrcDir, "x64");
						else
							srcDir = Path.Combine(baseSrcDir, "x86");
						foreach (var fname in list)
						{
							srcFile = Path.Combine(srcDir, fname);
							destFile = Path.Combine(destDir, fname);
							if (File.Exists(srcFile))
								CopyFile(srcFile, destFile);
						}

						var tmpDir = Path.Combine(baseSrcDir, "CRT");
						if (Directory.Exists(tmpDir))
							DirectoryCopy(tmpDir, Path.Combine(destDir, "CRT"), true);
						tmpDir = Path.Combine(baseSrcDir, "rootcert");
						if (Directory.Exists(tmpDir))
							DirectoryCopy(tmpDir, Path.Combine(destDir, "rootcert"), true);
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Recursive copy in which every file goes through CopyFile, so files whose content already
		/// matches are not rewritten.
		/// </summary>
		private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			var dir = new DirectoryInfo(sourceDirName);
			var dirs = dir.GetDirectories();
			if (!dir.Exists)
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
			if (!Directory.Exists(destDirName))
				Directory.CreateDirectory(destDirName);

			// Files are copied before subfolders are visited, and subfolders are only visited when
			// copySubDirs is true.
			foreach (var file in dir.GetFiles())
			{
				var tempPath = Path.Combine(destDirName, file.Name);
				CopyFile(file.FullName, tempPath);
			}
			if (copySubDirs)
			{
				foreach (var subdir in dirs)
				{
					var tempPath = Path.Combine(destDirName, subdir.Name);
					DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
				}
			}
		}

		/// <summary>
		/// Decides whether to copy by comparing MD5 hashes of the first megabyte only, so two files
		/// that differ only after 1048576 bytes count as equal and are left alone. A missing
		/// destination is always copied. Throws when no attempt verifies.
		/// </summary>
		private static void CopyFile(string srcFile, string destFile)
		{
			bool needCopy = false;
			Byte[] srcHash = GetHashFirstMB(srcFile);
			if (File.Exists(destFile))
			{
				Byte[] destHash = GetHashFirstMB(destFile);
				// Both hashes come from the same MD5 routine, so the arrays have the same length.
				for(int i = 0; i < srcHash.Length; i++)
				{
					if (srcHash[i] != destHash[i])
					{
						needCopy = true;
						break;
					}
				}
			}
			else
				needCopy = true;

			if (needCopy)
			{
				var path = Path.GetDirectoryName(destFile);
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				bool isCopy = false;
				// The whole source is read into memory once and reused for every attempt.
				var bytes = File.ReadAllBytes(srcFile);
				// Up to three writes, each rechecked by hashing the written file; the exception
				// after the third failure is swallowed by CopyCryptLibs when called from there.
				for(int i = 0; i < 3; i++)
				{
					using (FileStream writeStream = new FileStream(destFile, FileMode.Create, FileAccess.Write))
					{
						writeStream.Write(bytes, 0, bytes.Length);
					}

					isCopy = CheckHash(destFile, srcHash);
					if (isCopy)
						break;
				}
				if (!isCopy)
					throw new Exception(string.Format("Error while copy file from {0} to {1}", srcFile, destFile));
			}
		}

		/// <summary>
		/// True only when the file exists and every byte of its first-megabyte hash matches; an
		/// empty hash array leaves the result false.
		/// </summary>
		private static bool CheckHash(string fname, Byte[] hash)
		{
			bool retCode = false;
			if (File.Exists(fname))
			{
				Byte[] destHash = GetHashFirstMB(fname);
				for (int i = 0; i < hash.Length; i++)
				{
					if (hash[i] != destHash[i])
					{
						retCode = false;
						break;
					}
					else retCode = true;
				}
			}
			return retCode;
		}

		/// <summary>
		/// Hashes min(length, 1048576) bytes: a 307200-byte file is hashed whole, and a 5 MB file
		/// only over its first 1048576 bytes. The data is read with a single Read call.
		/// </summary>
		private static Byte[] GetHashFirstMB(string fileName)
		{
			Byte[] buf = null;
			using (var fStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				if (fStream.Length < 1048576) //1MB
					buf = new Byte[fStream.Length];
				else
					buf = new Byte[1048576];
				fStream.Read(buf, 0, buf.Length);
			}
			return VELVARIAMD5.ComputeHash(buf);
		}

		public static void KillUnicrypt(string zvitDir)
		{
			KillUnicrypt(zvitDir, true);
		}

		/// <summary>
		/// Kills each process whose name starts with UNICRYPT, whose main module is UniCryptC.exe
		/// or UniCryptH.exe, and whose folder contains zvitDir. The comparison ignores case, and
		/// trailing slashes are removed on both sides. Because of the substring match, the base
		/// temp folder also matches helpers in its x64 and x86 subfolders. Every error is
		/// swallowed.
		/// </summary>
		public static void KillUnicrypt(string zvitDir, bool checkPrgType)
		{
			try
			{
				Process[] pp = Process.GetProcesses();
				var zvitDir2 = zvitDir.ToUpper();
				if (zvitDir2[zvitDir2.Length - 1] == '\\' || zvitDir2[zvitDir2.Length - 1] == '/')
					zvitDir2 = zvitDir2.Substring(0, zvitDir2.Length - 1);
				foreach (Process p in pp.Where(x => x.ProcessName.ToUpper().StartsWith("UNICRYPT")))
				{
					String fileName;
					String pp2;
					try
					{
						// Reading MainModule can throw, for example for processes of another user
						// or bitness; such processes are skipped.
						fileName = p.MainModule.ModuleName.ToUpper();
						pp2 = Path.GetDirectoryName(p.MainModule.FileName).ToUpper();
						if (pp2[pp2.Length - 1] == '\\' || pp2[pp2.Length - 1] == '/')
							pp2 = pp2.Substring(0, pp2.Length - 1);
					}
					catch
					{ continue; }
					if (fileName == "UNICRYPTC.EXE" || fileName == "UNICRYPTH.EXE")
					{
						if (pp2.Contains(zvitDir2))
						{
							try { p.Kill(); }
							catch { }
						}
					}
				}
			}
			catch { }
		}

        public static void Terminate()
        {
			Terminate(true);
        }

        /// <summary>
        /// Works as a reference count: each call removes one count, and only the call that reaches
        /// zero shuts down the dongles, the optional hook and the native library, then kills
        /// helpers in the staged folder. A call when the count is already zero does nothing.
        /// Afterwards _UCLD is null, so library calls made through it fail until the library is
        /// initialised again.
        /// </summary>
        public static void Terminate(bool checkPrgType)
        {
			lock (_locker)
			{
				if (isUniCryptInited > 0)
				{
					isUniCryptInited--;
					try
					{
						if (isUniCryptInited == 0)
						{
							Dongles_Term();
							if (UCLIIT_Term != null)
								UCLIIT_Term();
							_UCLD.UCLD_Term(_UniLib);
							_UniLib = System.UIntPtr.Zero;
							_UCLD = null;
							// copyCrypt false only computes the folder path; nothing is copied and
							// nothing is killed inside GetCryptDir itself.
							var cryptDir = GetCryptDir(false);
							if (cryptDir != null)
								KillUnicrypt(cryptDir, checkPrgType);
						}
					}
					catch
					{ }
				}
			}
        }

		public static void TerminateForce()
		{
			TerminateForce(true);
		}

		/// <summary>
		/// Clears the count in one step, whatever its value, and skips Dongles_Term and the
		/// UCLIIT_Term hook. The null check on _UCLD lets it be called more than once without
		/// error.
		/// </summary>
		public static void TerminateForce(bool checkPrgType)
		{
			lock (_locker)
			{
				isUniCryptInited = 0;
				try
				{
					if (_UCLD != null)
						_UCLD.UCLD_Term(_UniLib);
					_UniLib = System.UIntPtr.Zero;
					_UCLD = null;
					var cryptDir = GetCryptDir(false);
					if (cryptDir != null)
						KillUnicrypt(cryptDir, checkPrgType);
				}
				catch
				{ }
			}
		}

        public static void Crypt_ThrdInit()
        {
		}

		public static void Crypt_ThrdTerm()
		{
        }

        #region Random
        public static int GetRandom(int pSize, out byte[] pBuf)
        {
            // The caller's buffer is replaced by a new array of pSize bytes that the native call
            // fills; the native return code is passed back without translation.
            pBuf = new byte[pSize];
            return _UCLD.UCLD_GetRandom(_UniLib, _NmrDefaultCryptLib, pBuf, pSize);
        }
        #endregion

		#region CertACSK
		public static int GetCertACSK(byte[] cert)
		{
			Nullable<UAExtCertInfo> certInfo;
			return GetCertACSK(cert, out certInfo);
		}

		/// <summary>
		/// Returns -1 for a null or empty certificate and -2 when it cannot be parsed; in both
		/// cases certInfo stays null. Otherwise the result comes from the serial-number lookup
		/// below.
		/// </summary>
		public static int GetCertACSK(byte[] cert, out Nullable<UAExtCertInfo> certInfo)
		{
			certInfo = null;
			if (cert == null || cert.Length == 0)
				return -1;
            UAExtCertInfo certInfo2 = new UAExtCertInfo();
			if (UCL_Cert_GetExtStructB(cert, out certInfo2) != 0)
				return -2;
			certInfo = certInfo2;
			return GetCertACSK(certInfo2.iUserSerialNumber);
		}

	    /// <summary>
	    /// Results are cached per serial number in certACSK, negative ones included, so a failed
	    /// lookup is not repeated. Cert.GetCertACSK is tried first, and UCLSVC_GetCertACSK only
	    /// when that gives a negative value.
	    /// </summary>
	    public static int GetCertACSK(string iUserSerialNumber)
        {
			if (certACSK.ContainsKey(iUserSerialNumber))
				return certACSK[iUserSerialNumber];
			int retCode = -1;
			retCode = Cert.GetCertACSK(iUserSerialNumber);
			if (retCode < 0)
				retCode = UCLSVC_GetCertACSK(iUserSerialNumber);
			if (!certACSK.ContainsKey(iUserSerialNumber))
				certACSK.Add(iUserSerialNumber, retCode);
			return retCode;
		}

		/// <summary>
		/// Exactly one of a secret key and a token must be given; passing neither or both throws.
		/// </summary>
		private static void CheckSkDonglePair(byte[] sk, UADongleId dongle)
		{
			if (sk == null && dongle == null)
				throw new Exception("Не вказано ні секретний ключ ні токен!");
			if (sk != null && dongle != null)
				throw new Exception("Вказати секретний ключ або токен!");
		}
		#endregion

		#region MakeSign
		public static int MakeSign(Byte[] inBuf, out Byte[] outBuf,
			Byte[] skBuf, Byte[] certBuf,
			string pwd, PrgInteropMode interopMode)
		{
			// Defaults: no OCSP or timestamp, userId 0, CA check disabled (allowOtherCSK true),
			// not a certificate request.
			return MakeSign(inBuf, out outBuf, skBuf, certBuf, pwd, false, 0, true, false, interopMode);
		}

		public static int MakeSign(Byte[] inBuf, out Byte[] outBuf,
			Byte[] skBuf, UADongleId token, Byte[] certBuf,
			string pwd, PrgInteropMode interopMode)
		{
			CheckSkDonglePair(skBuf, token);
			// The token path passes a null key even if skBuf was non-null, but CheckSkDonglePair
			// has already rejected that case.
			if (token != null)
				return MakeSign(inBuf, out outBuf, null, token, certBuf, pwd, false, 0, true, false, interopMode);
			return MakeSign(inBuf, out outBuf, skBuf, certBuf, pwd, false, 0, true, false, interopMode);
		}

		public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, PrgInteropMode interopMode)
		{
			// Not CAdES, errors not logged, timestamp not required.
			return MakeSign(InBuf, out OutBuf, SKBuf, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, false, interopMode, false);
		}

		public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, UADongleId token, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, PrgInteropMode interopMode)
		{
			CheckSkDonglePair(SKBuf, token);
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, false, interopMode, false);
		}

        public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool requiredOCSPTSP)
        {
			// Same as the overload above, but with error logging switched on.
			return MakeSign(InBuf, out OutBuf, SKBuf, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, true, requiredOCSPTSP);
		}

		public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, UADongleId token, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool requiredOCSPTSP)
		{
			CheckSkDonglePair(SKBuf, token);
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, true, requiredOCSPTSP);
		}

		/// <summary>
		/// Routes a signing request by how the key is supplied. A file key goes straight to the
		/// worker with a key tag of 0. A token is either handed to a remote token service or
		/// connected locally, and in the local case its connection handle is used as the key tag.
		/// </summary>
		public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, UADongleId token, Byte[] CertBuf,
            string password, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
        {
            if (token != null)
                LogTrace(token.ToString());
            CheckSkDonglePair(SKBuf, token);
            int retCode;
            if (token != null)
            {
                if (token.RemoteSlot)
                {
                    // A remote slot is delegated only when the service object lives in another app
                    // domain; the password is sent encrypted, never as plain text. Otherwise the
                    // token is handled locally below.
                    if (RemotingServices.IsObjectOutOfAppDomain(srvTokens))
                    {
                        byte[] pwdCryptedBlock, attrCryptedBlock;
                        Dongles_AesEncryptPassword(srvTokens, password, out pwdCryptedBlock, out attrCryptedBlock);
                        return srvTokens.MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, null, pwdCryptedBlock, attrCryptedBlock, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP);
                    }
                }
                int hdl = 0;
                // Tokens that need a connection get a handle, which becomes the key tag; on
                // connect failure OutBuf is null and the connect error is returned.
                if (Dongles_UseConnectKey(token))
                {
                    retCode = Dongles_ConnectKey(token, password, out hdl);
                    if (retCode != 0)
                    {
                        OutBuf = null;
                        return retCode;
                    }
                }
                try
                {
                    retCode = MakeSign(InBuf, out OutBuf, null, hdl, CertBuf, password, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign,interopMode, logErrors, requiredOCSPTSP);
                }
                finally
                {
                    // The same condition is checked again in finally, so a handle that was opened
                    // is always released, even if signing throws.
                    if (Dongles_UseConnectKey(token))
                        Dongles_DisconnectKey(hdl);
                }
            }
            else retCode = MakeSign(InBuf, out OutBuf, SKBuf, 0, CertBuf, password, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP);
            return retCode;
        }


        public static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
		{
			return MakeSign(InBuf, out OutBuf, SKBuf, 0, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP);
		}

		/// <summary>
		/// Native calls take the key as a buffer and a length; when SKBuf is null, keyTag is passed
		/// in the length slot, which is how a token handle reaches the library. Each native
		/// operation is called twice: first with a null output to learn the size, then with an
		/// array of that size.
		/// </summary>
		private static int MakeSign(Byte[] InBuf, out Byte[] OutBuf, Byte[] SKBuf, int keyTag, Byte[] CertBuf,
			string Pwd, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
		{
			int retCode = 0;
			int outBufLen = 0;
			// Shares the init lock, so signing cannot overlap dongle initialisation, and calls to
			// this worker run one at a time.
			lock (_lockerInit)
			{
				LogTrace();
				requiredOCSPTSP = true; // set to reqire OCSP for all cases
				Nullable<UAExtCertInfo> certInfo;
				int valeAcsk = GetCertACSK(CertBuf, out certInfo);
				// Only an explicit false enforces the CA check; null or true skip it. Any CA code
				// other than 9 is then rejected.
				if (allowOtherCSK.HasValue && allowOtherCSK == false && valeAcsk != 9)
				{
					retCode = (int)CryptErrors.CertNotFromCentralCA;
					OutBuf = null;
					return retCode;
				}

				byte[] data2;
				// LZMA-packed XML input is unpacked first, so the signature covers the unpacked
				// data.
				if (InBuf != null && ZipPacker.UnpackXmlLZMA(InBuf, out data2))
					InBuf = data2;
                if (cadesSign)
                {
                    int envType;
                    UACADESInfo cadesInfo = new UACADESInfo();
                    OutBuf = null;
                    // Envelope type 1 takes the add-signature branch; any other type, or a failure
                    // to read the type, creates a new container around the data.
                    retCode = UCLCTX_GetEnvelopeType(InBuf, InBuf.Length, out envType);
                    if (retCode != 0 || envType != 1)
                    {
                        byte[] content = null;
                        cadesInfo.contentTS.data = System.IntPtr.Zero;
                        if (useOCSP_TSP)
                        {
                            // The cache may clear useOCSP_TSP; in that case its error is ignored
                            // and no content timestamp is embedded.
                            retCode = TSPResponseCache.Get(userId, InBuf, CertBuf, requiredOCSPTSP, -1, TSPResponseCache.TSPMethod.Content, out content, out useOCSP_TSP);
                            if (retCode != 0 && useOCSP_TSP)
                                return LogError(retCode, "помилка отримання позначки часу документа");
                            if (!useOCSP_TSP)
                                content = null;
                        }
                        unsafe
                        {
                            // fixed pins content while the native calls use its address; a null
                            // array gives a null pointer, which is never stored because of the
                            // check below.
                            fixed (byte* tsp = content)
                            {
                                if (content != null)
                                {
                                    cadesInfo.writeFields |= (uint)UACADESInfo.CMS_WRITEFIELDS.contentTS;
                                    cadesInfo.contentTS.data = new IntPtr(tsp);
                                    cadesInfo.contentTS.datalen = content.Length;
                                }
                                // Size query with a null output buffer; outBufLen receives the
                                // needed length.
                                retCode = UCLCTX_CreateContainer(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, Pwd, null, ref outBufLen, ref cadesInfo);
                                retCode = TranslateError(retCode);
                                if (retCode == 0)
                                {
                                    OutBuf = new Byte[outBufLen];
                                    retCode = UCLCTX_CreateContainer(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, Pwd, OutBuf, ref outBufLen, ref cadesInfo);
                                    retCode = TranslateError(retCode);
                                }
                            }
                        }
                        if (retCode != 0)
                            LogError(retCode, "помилка створення першого CADES підпису");
                    }
                    else
                    {
                        byte[] content = null;
                        cadesInfo.contentTS.data = System.IntPtr.Zero;

                        if (useOCSP_TSP)
                        {
                            UACADESInfoWrapper cadesInfos;
                            // For an existing container, the first content timestamp found in its
                            // signatures is reused, so the new signature carries the same one.
                            // Only when none exists is a new timestamp requested over the content
                            // of the first signature.
                            retCode = CadesGetInfo(InBuf, out cadesInfos);
                            if (retCode == 0)
                            {
                                foreach (UACADESInfo info in cadesInfos.infos)
                                    if (info.contentTS.datalen > 0)
                                    {
                                        content = new byte[info.contentTS.datalen];
                                        Marshal.Copy(info.contentTS.data, content, 0, content.Length);
                                        break;
                                    }

                                if (content == null || content.Length == 0)
                                    if (cadesInfos.infos.Length > 0 && cadesInfos.infos[0].content.data != System.IntPtr.Zero && cadesInfos.infos[0].content.datalen != 0)
                                    {
                                        var inData = new byte[cadesInfos.infos[0].content.datalen];
                                        Marshal.Copy(cadesInfos.infos[0].content.data, inData, 0, inData.Length);
                                        retCode = TSPResponseCache.Get(userId, inData, CertBuf, requiredOCSPTSP, -1, TSPResponseCache.TSPMethod.Content, out content, out useOCSP_TSP);
                                        if (retCode != 0 && useOCSP_TSP)
                                        {
                                            // The unmanaged buffer from CadesGetInfo is freed on
                                            // this early return as well as on the normal path.
                                            Marshal.FreeHGlobal(cadesInfos.comBuf.data);
                                            return LogError(retCode, "помилка отримання позначки часу документа");
                                        }
                                    }
                            }

                            //unmanaged memmory must be freed manually since WCF is using interprocessor comunnication and not copied on calling side
                            if (cadesInfos.comBuf.data != System.IntPtr.Zero)
                                Marshal.FreeHGlobal(cadesInfos.comBuf.data);
                        }
                        unsafe
                        {
                            fixed (byte* tsp = content)
                            {
                                // Unlike the new-container branch, useOCSP_TSP is checked too,
                                // because content can be left from the lookup even after the cache
                                // cleared the flag.
                                if (useOCSP_TSP && content != null)
                                {
                                    cadesInfo.writeFields |= (uint)UACADESInfo.CMS_WRITEFIELDS.contentTS;
                                    cadesInfo.contentTS.data = new IntPtr(tsp);
                                    cadesInfo.contentTS.datalen = content.Length;
                                }
                                retCode = TranslateError(UCLCTX_AddSignature(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, Pwd, null, ref outBufLen, ref cadesInfo));
                                if (retCode == 0)
                                {
                                    OutBuf = new Byte[outBufLen];
                                    retCode = TranslateError(UCLCTX_AddSignature(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, Pwd, OutBuf, ref outBufLen, ref cadesInfo));
                                }
                                if (retCode != 0)
                                    LogError(retCode, "помилка додавання CADES підпису");
                            }
                        }
                    }
                }
				else
				{
					// Non-CAdES signing uses the library's own sign call on the default library,
					// with the same size-query-then-fill pattern.
					retCode = TranslateError(_UCLD.UCLD_Sign_MakeP(_UniLib, _NmrDefaultCryptLib, InBuf, InBuf.Length, null, ref outBufLen, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, CertBuf, CertBuf.Length, Pwd));
					if (retCode == 0)
					{
						OutBuf = new Byte[outBufLen];
						retCode = TranslateError(_UCLD.UCLD_Sign_MakeP(_UniLib, _NmrDefaultCryptLib, InBuf, InBuf.Length, OutBuf, ref outBufLen, SKBuf, SKBuf != null ? SKBuf.Length : keyTag, CertBuf, CertBuf.Length, Pwd));
					}
					else
					{
						OutBuf = null;
						LogError(retCode, "помилка додавання держ. підпису");
					}
				}
                // The fill call can report a smaller length than the size query, so the array is
                // trimmed to that length.
                if (retCode == 0 && OutBuf != null && OutBuf.Length != outBufLen)
                    Array.Resize<byte>(ref OutBuf, outBufLen);
                {
					// The diagnostic entry logs only sizes and the key tag, never key or password
					// contents.
					if (retCode != 0 && logErrors)
					{
						var trace = new System.Diagnostics.StackTrace();
						var sb = new StringBuilder();
						sb.AppendLine("MakeSign:");
						sb.AppendLine("  Error: " + retCode.ToString());
						sb.AppendLine("  Nmr: " + _NmrDefaultCryptLib.ToString());
						sb.AppendLine("  InBuf: " + (InBuf == null ? "null" : InBuf.Length.ToString()));
						sb.AppendLine("  SKBuf: " + (SKBuf == null ? "null" : SKBuf.Length.ToString()));
						sb.AppendLine("  KeyTag: " + (keyTag == 0 ? "0" : keyTag.ToString()));
						sb.AppendLine("  CertBuf: " + (CertBuf == null ? "null" : CertBuf.Length.ToString()));
						sb.AppendLine("  StackTrace:");
						sb.AppendLine(trace.ToString());
						LogError(retCode, sb.ToString());
					}

					// After a successful signature the timestamp and, for CAdES, the OCSP response
					// are added. numInfos selects the target signature: for CAdES it is the
					// signature count minus one, for example 1 in a container with two signatures;
					// otherwise it stays 0.
					if (useOCSP_TSP && retCode == 0)
					{
						int numInfos = 0;
						if (cadesSign)
						{
							numInfos = 0;
							// With a null array the call only returns the number of signatures in
							// numInfos.
							retCode = UCLCTX_GetContainerInfos(OutBuf, outBufLen, null, ref numInfos, null);
							numInfos--;
						}
                        if (retCode == 0)
                        {
                            byte[] outBuf2;
                            retCode = TSPResponseCache.Get(userId, OutBuf, CertBuf, requiredOCSPTSP, numInfos, cadesSign ? TSPResponseCache.TSPMethod.Signature : TSPResponseCache.TSPMethod.GovSignature, out outBuf2, out useOCSP_TSP);
                            if (retCode != 0)
                                LogError(retCode, "помилка отримання позначки часу підписа");
                            if (retCode == 0)
                            {
                                // The signature timestamp goes over the whole signed output, and
                                // the result replaces OutBuf before OCSP data is added.
                                OutBuf = outBuf2;
                                if (cadesSign)
                                {
                                    OcspCertInfo ocspCertificate;
                                    byte[] ocspResponce;
                                    retCode = OCSPResponseCache.Get(userId, CertBuf, requiredOCSPTSP, out ocspCertificate, out ocspResponce);
                                    // A missing responder certificate is reported as a missing
                                    // OCSP status.
                                    if (retCode == (int)CryptErrors.OCSPNoResponderCertFound)
                                        retCode = (int)CryptErrors.CertOCSPStatusNotExist;
                                    // A response that disables OCSP leaves the signature without
                                    // OCSP data and still succeeds; any status other than Ok fails
                                    // the call.
                                    if (retCode == 0 && !ocspCertificate.DisableOCSP)
                                    {
                                        if (ocspCertificate.Status != OcspCertStatus.Ok)
                                            retCode = (int)CryptErrors.CertOCSPStatusNotExist;
                                        else
                                        {
                                            byte[] outBuf3;
                                            retCode = CadesAddOCSP(OutBuf, numInfos, ocspResponce, out outBuf3);
                                            if (retCode == 0)
                                                OutBuf = outBuf3;
                                        }
                                    }
                                    if (retCode != 0)
                                        LogError(retCode, "помилка отримання OCSP статуса");
                                }
                            }
                        }
                    }

					if (logErrors)
						TraceErrorMessage(retCode, CertBuf);
				}
			}
			return retCode;
		}

		#endregion


		#region TSP
		public static void HostByUrl(string url, out string host, out int port)
		{
			var uri = new Uri(url, UriKind.RelativeOrAbsolute);
			if (!uri.IsAbsoluteUri || string.IsNullOrEmpty(uri.Scheme) || uri.Scheme.ToLower() != Uri.UriSchemeHttp && uri.Scheme.ToLower() != Uri.UriSchemeHttps)
				uri = new Uri("http://" + url);
			port = uri.Port;
			host = uri.Host;
			if (uri.PathAndQuery != "/")
				host += uri.PathAndQuery;
		}

        /// <summary>
        /// Gets a timestamp by trying candidate TSP hosts until one succeeds, and returns the last
        /// host's error when none does. All out values are set to failure defaults first, so
        /// callers see defined values on every path.
        /// </summary>
        public static int Timestamp_MakeP(long userId, int Nmr, Byte[] pInBuf, out Byte[] pOutBuf,
			out TTSSrvErrCdBits pSrvResp, out int pWSAResp, uint pTimeout, bool cadesSign, int cadesSignNmr, byte[] userCert, out string host, out string hostUrl)
        {
			int retCode;
			string toServer = string.Empty;
			ushort toPort = 0;
			bool useToServer = true;

			host = hostUrl = string.Empty;
			// Nmr 0 is replaced by 9 before the server lookup.
			if (Nmr == 0)
				Nmr = 9;
			pOutBuf = null;
			pSrvResp = TTSSrvErrCdBits.enTTSSrvErr_DisReq;
			pWSAResp = -1;

            // The configured server is only a fallback; a certificate with a timestamping access
            // URL overrides it.
            cpIntf.GetTSPSERVERData(Nmr, ref toServer, ref toPort);
			UAExtCertInfo certInfo = new UAExtCertInfo();
			if (userCert != null && _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, userCert, userCert.Length, ref certInfo) == 0 && !string.IsNullOrEmpty(certInfo.accessTimeStamping))
			{
				var certUrl = certInfo.accessTimeStamping.TrimEnd(new [] { '/' });
				// A URL ending in "ua" gets "/services/tsp" appended before parsing.
				if (certUrl.EndsWith("ua"))
					certUrl += "/services/tsp";
				var uri = new Uri(certUrl);
				// The server string is host plus path without a trailing slash. Any URL on its
				// scheme's default port is given port 80, https included.
				toServer = uri.Host + uri.AbsolutePath;
				if (toServer.EndsWith("/"))
					toServer = toServer.Substring(0, toServer.Length - 1);
				host = uri.Host;
				hostUrl = toServer;
				if (uri.IsDefaultPort)
					toPort = 80;
				else
					toPort = (ushort)uri.Port;
			}

            // GetTSHosts yields indexes into _TSHosts in the order they are tried.
            var indexes = GetTSHosts(toServer, toPort);

			// Starts as a host error, so an empty candidate list returns TSPHostError.
			retCode = (int)CryptErrors.TSPHostError;
			foreach (var index in indexes)
			{
				var tsHost = _TSHosts[index];
				retCode = Timestamp_MakeP(Nmr, pInBuf, out pOutBuf, out pSrvResp, out pWSAResp,
					MakeUrl(userId, tsHost.Host), tsHost.Port, pTimeout, cadesSign, cadesSignNmr, userCert);
				if (retCode == 0)
				{
					// The first successful host is marked enabled and the loop stops; each failing
					// host is marked disabled before the next one is tried.
					EnableTSHost(index, true);
					break;
				}
				EnableTSHost(index, false);
				// Connection errors are logged with the socket error code only when one was
				// reported (pWSAResp above -1).
				if (IsTSPConnectError(retCode) && pWSAResp > -1)
				{
					CryptErrors e = (CryptErrors)retCode;
					Logger.LogError(string.Format("{0}={1} Помилка з'єднання з TSP сервером {2}. WSAError = {3}", e.ToString(), retCode, tsHost.Host, pWSAResp.ToString()));
				}
				else if (retCode != 0)
					Logger.LogError(string.Format("Помилка отримання позначки часу {0}, сервер {1}", (CryptErrors)retCode, tsHost.Host));
				if (!useToServer)
					break;
			}

			return retCode;
        }

		#endregion

		#region UA1

		public static int UA1_GetTimestampInfo(byte[] envelope, out UATSInfo tsInfo)
		{
			// tsInfo is initialised before the call so it is defined whatever the native result; a
			// null envelope throws on Length.
			tsInfo = new UATSInfo();
			return UCLUA1_GetTimestampInfo(envelope, envelope.Length, ref tsInfo);
		}

        #endregion

    }
}
