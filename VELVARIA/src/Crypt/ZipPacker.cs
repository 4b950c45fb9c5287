/*
 * Packs and unpacks byte buffers and streams in several formats: a zip.dll codec behind a two-byte
 * signature, LZMA86 data behind the 11-byte PACKED_XML signature and a 4-byte original length,
 * streamed LZMA through liblzma.dll, and ZIP archives read with SharpZipLib. The signed LZMA
 * formats also get a reversible in-place XOR masking: setver appends a 13-byte trailer (masked
 * marker, random byte, masked version), encode_v1 then mixes up to 512 head bytes with the bytes
 * just before the trailer, and ptree is the fallback when no trailer fits. Readers call getver
 * first to find the trailer and pick the same transform, which is its own inverse, so applying it
 * again restores the bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using VELVARIA.Core;
using System.Text;
using System.Collections.Generic;
using VELVARIA.Core.Utils;
using VELVARIA.Config;

namespace VELVARIA.Crypt
{
	/// <summary> Класс that reprezent zipp packer
	/// </summary>
public class ZipPacker
	{
        /// <summary>
        /// The returned count is the number of bytes written to DstBuf, which PackBAS takes as the
        /// packed length.
        /// </summary>
        [DllImport("zip.dll", EntryPoint = "_PackBuffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern UInt32 PackBuffer(Byte[] DstBuf, Byte[] SrcBuf, Int32 SrcSize);

        /// <summary>
        /// Returns the number of bytes written into DstBuf, which callers use to trim their
        /// oversized output buffers.
        /// </summary>
        [DllImport("zip.dll", EntryPoint = "_UnPackBuffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern UInt32 UnPackBuffer(Byte[] DstBuf, Int32 DstSize, Byte[] SrcBuf, Int32 SrcSize);

        /// <summary>
        /// destLen goes in as the capacity of dest and comes back as the encoded length;
        /// PackXmlLZMA and PackLZMA size their arrays from it.
        /// </summary>
        [DllImport(LZMA_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int Lzma86_Encode(byte* dest, ref uint destLen, byte* src, uint srcLen, int level, uint dictSize, int filterMode);

        /// <summary>
        /// Reads the uncompressed size recorded in an LZMA86 block, used to check the 4-byte length
        /// header before decoding.
        /// </summary>
        [DllImport(LZMA_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        public static unsafe extern int Lzma86_GetUnpackSize(byte* src, uint srcLen, out ulong unpackSize);

        /// <summary>
        /// C# constants can be used in attributes placed above their declaration, so the earlier
        /// imports resolve to this name too.
        /// </summary>
        const string LZMA_DLL_NAME = "liblzma.dll";
		[DllImport(LZMA_DLL_NAME)]
		public static extern int ExternCallForFiles([MarshalAs(UnmanagedType.I4)] int mode,
			[MarshalAs(UnmanagedType.LPStr)] string inFile, [MarshalAs(UnmanagedType.LPStr)] string outFile, [MarshalAs(UnmanagedType.LPStr)] StringBuilder resMsgStr);

		/// <summary>
		/// MakeEncode and MakeDecode take the CprsStreamWrap objects as COM IUnknown interfaces and
		/// write any message text into sbRes; LZMANewProc is the only caller here.
		/// </summary>
		[DllImport(LZMA_DLL_NAME)]
		static extern int MakeEncode([MarshalAs(UnmanagedType.IUnknown)] Object inStream, [MarshalAs(UnmanagedType.IUnknown)] Object outStream, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sbRes);

		[DllImport(LZMA_DLL_NAME)]
		static extern int MakeDecode([MarshalAs(UnmanagedType.IUnknown)] Object inStream, [MarshalAs(UnmanagedType.IUnknown)] Object outStream, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sbRes);

		/// <summary>
		/// Both lengths are in/out: destLen returns the bytes produced and srcLen the bytes
		/// consumed, which UnpackXmlLZMA compares with the payload size.
		/// </summary>
		[DllImport(LZMA_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
		public static unsafe extern int Lzma86_Decode(byte* dest, ref uint destLen, byte* src, ref uint srcLen);

		/// <summary>
		/// Eleven characters including the trailing zero; every signed LZMA format starts with
		/// these bytes followed by a 4-byte little-endian original length.
		/// </summary>
		const string XML_SIGN = "PACKED_XML\0";
		/// <summary>
		/// Filter mode passed to Lzma86_Encode; only SZ_FILTER_NO is used here.
		/// </summary>
		const int SZ_FILTER_NO = 0;
		const int SZ_FILTER_YES = 1;
		const int SZ_FILTER_AUTO = 2;

		/// <summary>
		/// Native result codes; only SZ_OK, SZ_ERROR_FAIL and the value 7 from the encoder are
		/// tested, while SZ_ERROR_PROGRESS, whose value is 10, is reused below as the length of the
		/// 10-byte trailer marker.
		/// </summary>
		const int SZ_OK = 0;
		const int SZ_ERROR_DATA = 1;
		const int SZ_ERROR_MEM = 2;
		const int SZ_ERROR_CRC = 3;
		const int SZ_ERROR_UNSUPPORTED = 4;
		const int SZ_ERROR_PARAM = 5;
		const int SZ_ERROR_INPUT_EOF = 6;
		const int SZ_ERROR_OUTPUT_EOF = 7;
		const int SZ_ERROR_READ = 8;
		const int SZ_ERROR_WRITE = 9;
		const int SZ_ERROR_PROGRESS = 10;
		const int SZ_ERROR_FAIL = 11;
		const int SZ_ERROR_THREAD = 12;

		const int SZ_ERROR_ARCHIVE = 16;
		const int SZ_ERROR_NO_ARCHIVE = 17;
		/// <summary>
		/// Version stamped by PackXmlLZMA through setver; readers apply encode_v1 for this version
		/// or LZMACompressCurVer.
		/// </summary>
		const int cCurrentVersion = 1;
		/// <summary>
		/// Version stamped by PackedProcTail on stream-packed data; when getver finds it, readers
		/// decode through the streaming LZMANewProc path instead of Lzma86_Decode.
		/// </summary>
		const int LZMACompressCurVer = 239;
        /// <summary>
        /// Size of the head that encode_v1 changes on a large payload, and of the matching tail it
        /// reads; 2 * 512 + 13 gives the 1037-byte window used by the stream routines.
        /// </summary>
        const int ENCODED_HEAD_TAIL_SIZE = 512;
		/// <summary>
		/// Trailer size written by setver: 10 marker bytes, 1 random byte and a 2-byte masked
		/// version.
		/// </summary>
		const int VERSION_DATA_SIZE = 13;

		/// <summary>
		/// The signature is ASCII plus a zero, so code page 1251 yields the 11 bytes compared
		/// against buffer starts.
		/// </summary>
		public static readonly byte[] XML_SIGN_DATA = Encoding.GetEncoding("windows-1251").GetBytes(XML_SIGN.ToCharArray());
		// placeholder key
		static readonly byte[] XOR_DATA = new byte[16];
		// placeholder key
		static readonly byte[] XOR_DATA1 = new byte[16];

		/// <summary>
		/// Packs only when isNetRealization is set and the buffer is at least 104857600 bytes long;
		/// smaller buffers, failed packing and any exception all return inBuff unchanged, so only
		/// the signature tells a caller whether packing happened.
		/// </summary>
		public static byte[] PackSignBuffIfNeeded(bool isNetRealization, byte[] inBuff)
		{
			if(!isNetRealization)
				return inBuff;

			if(inBuff.Length < 104857600)
				return inBuff;

			try
			{
				byte[] packedBuff;
				if(PackXmlLZMA(inBuff, out packedBuff))
				{
					return packedBuff;
				}

				return inBuff;
			}
			catch
			{
				return inBuff;
			}
		}

		/// <summary>
		/// Returns the unpacked bytes when inBuff carries the signature and decodes cleanly;
		/// otherwise, including on exceptions, it returns the inBuff reference.
		/// </summary>
		public static byte[] UnPackSignBuffIfNeeded(bool isNetRealization, byte[] inBuff)
		{
			if(!isNetRealization)
				return inBuff;

			try
			{
				byte[] packedBuff;
				if(UnpackXmlLZMA(inBuff, out packedBuff))
				{
					return packedBuff;
				}

				return inBuff;
			}
			catch
			{
				return inBuff;
			}
		}

        /// <summary>
        /// Discards the packed flag; see UnpackEx for the recognised headers.
        /// </summary>
        public static byte[] UnpackBAS(byte[] inBuff)
		{
			bool wasPacked;
			return UnpackEx(inBuff, out wasPacked);
		}

		public static byte[] UnpackConf(byte[] inBuff, out bool wasPacked)
		{
			return UnpackEx(inBuff, out wasPacked);
		}

		/// <summary>
		/// Chooses the format from the first little-endian ushort: 0x504B means [sign][2-byte
		/// length][data], 0x504B + 1 means [sign][method byte][2-byte length][masked data];
		/// anything else comes back as the same array with wasPacked false. Input shorter than two
		/// bytes throws from BitConverter.
		/// </summary>
		unsafe static byte[] UnpackEx(byte[] inBuff, out bool wasPacked)
		{
			ushort flags = BitConverter.ToUInt16(inBuff, 0);
			wasPacked = false;

			if(flags == 0x504B)
			{
				wasPacked = true;

				// The 16-bit field holds the packed length as PackBAS writes it, so the payload
				// starts at offset 4.
				ushort srcSize = BitConverter.ToUInt16(inBuff, 2);
				byte[] srcBuff = new byte[srcSize];
				
				Array.Copy(inBuff, 4, srcBuff, 0, srcBuff.Length);

				// Output capacity is a fixed 30 times the packed length, e.g. 100 packed bytes
				// allow 3000 unpacked; the native return value then trims the copy.
				byte[] dstBuff = new byte[srcSize * 30];
				UInt32 bytesUnpacked = UnPackBuffer(dstBuff, dstBuff.Length, srcBuff, srcBuff.Length);

				srcBuff = new byte[bytesUnpacked];
				Array.Copy(dstBuff, srcBuff, bytesUnpacked);

				return srcBuff;
			}
			else if(flags == 0x504B + 1)
			{
				wasPacked = true;
				// Method byte 0x01 selects XOR_DATA1; any other value keeps XOR_DATA.
				byte method = inBuff[2];
				byte[] pXorData = XOR_DATA;

				if(method == 0x01)
				{
					pXorData = XOR_DATA1;
				}
				UInt16 srcSize = BitConverter.ToUInt16(inBuff, 3);
				byte[] bytedata = new byte[srcSize];

				Array.Copy(inBuff, 5, bytedata, 0, bytedata.Length);
				
				// Unmasks at most the first 160 bytes of the copied payload in place before
				// unpacking; working on the copy leaves inBuff itself unchanged.
				fixed(byte* data = &bytedata[0])
				{
					ptree(data, bytedata.Length, pXorData);
				}

				byte[] srcBuff = new byte[srcSize * 30];

				UInt32 bytesUnpacked = UnPackBuffer(srcBuff, srcBuff.Length, bytedata, bytedata.Length);
				bytedata = new byte[bytesUnpacked];
				Array.Copy(srcBuff, bytedata, bytesUnpacked);

				return bytedata;
			}
			else
				return inBuff;
		}

		/// <summary>
		/// Reads [ushort sign][2 unread bytes][uint unpacked size][packed data]; the stored size
		/// sets the output buffer exactly, and unsigned input is returned as is.
		/// </summary>
		public static byte[] UnpackTGR(byte[] inBuff)
		{
			ushort flags = BitConverter.ToUInt16(inBuff, 0);

			if(flags == 0x504B)
			{
				uint unpackSize = BitConverter.ToUInt32(inBuff, 4);

				byte[] srcBuff = new byte[inBuff.Length - 8];
				Array.Copy(inBuff, 8, srcBuff, 0, srcBuff.Length);

				byte[] dstBuff = new byte[unpackSize];
				UInt32 bytesUnpacked = UnPackBuffer(dstBuff, dstBuff.Length, srcBuff, srcBuff.Length);

				srcBuff = new byte[bytesUnpacked];
				Array.Copy(dstBuff, srcBuff, bytesUnpacked);

				return srcBuff;
			}

			return inBuff;
		}

		/// <summary>
		/// Writes the format UnpackEx reads first: sign, 16-bit packed length, packed bytes.
		/// Already-signed input is returned unchanged, and so is any result over 65535 bytes
		/// because the length field cannot hold it.
		/// </summary>
		public static byte[] PackBAS(byte[] inBuff)
		{
			if(BitConverter.ToUInt16(inBuff, 0) == 0x504B)
				return inBuff;

			byte[] dstBuff = new byte[inBuff.Length * 2];
			UInt32 bytesPacked = PackBuffer(dstBuff, inBuff, inBuff.Length);
			if(bytesPacked > ushort.MaxValue)
				return inBuff;

			byte[] outBuff = new byte[bytesPacked + 2 + 2];
			byte[] sign = BitConverter.GetBytes((ushort)0x504B);
			// This holds the packed byte count, which UnpackEx reads back as the payload length.
			byte[] unpackSize = BitConverter.GetBytes((ushort)bytesPacked);

			Array.Copy(sign, 0, outBuff, 0, 2);
			Array.Copy(unpackSize, 0, outBuff, 2, 2);
			Array.Copy(dstBuff, 0, outBuff, 4, bytesPacked);

			return outBuff;
		}

		/// <summary>
		/// Extracts every entry into dstFolder, which is first deleted with all its contents and
		/// then recreated, so anything already there is lost. Returns false when the archive has no
		/// entries or the stream cannot be read, leaving the folder empty. The ZipFile is opened
		/// before dstFolder is validated.
		/// </summary>
		public static bool UnpackZipBuff(Stream inStream, bool closeInStream, string dstFolder)
		{
			bool folderIsFull = true;
			ZipFile zip = new ZipFile(inStream);

			if(string.IsNullOrEmpty(dstFolder))
			{
				throw new ArgumentException("Destination folder cannot bee null");
			}

			if(Directory.Exists(dstFolder))
			{
				Directory.Delete(dstFolder, true);
			}
			Directory.CreateDirectory(dstFolder);

			if(zip.Count > 0 && inStream.CanRead)
			{
				foreach(ZipEntry item in zip)
				{
					Stream fileStream = zip.GetInputStream(item);

					// Resolving the full path and requiring it to start with the root plus a
					// separator rejects entry names such as "../x" that would land outside
					// dstFolder; the appended separator also keeps a sibling such as "dst2" from
					// matching "dst".
					string destPath = Path.GetFullPath(Path.Combine(dstFolder, item.Name));
					string rootPath = Path.GetFullPath(dstFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					if(!destPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
						throw new InvalidOperationException("Archive entry path is outside the destination folder");

					using(FileStream destStream = File.Open(destPath, FileMode.Create))
					{
						while(fileStream.CanRead)
						{
							// Copies in 1 MB chunks until Read returns zero.
							byte[] bytes = new byte[1024 * 1024];

							int readedBytes = fileStream.Read(bytes, 0, bytes.Length);
							if(readedBytes <= 0)
								break;

							destStream.Write(bytes, 0, readedBytes);
						}
					}
				}
			}
			else
				folderIsFull = false;

			if(closeInStream)
				inStream.Close();

			return folderIsFull;
		}

		/// <summary>
		/// Maps each entry name to its bytes, with the array sized from the entry's declared Size;
		/// a repeated name makes Dictionary.Add throw, and an empty archive gives an empty
		/// dictionary.
		/// </summary>
		public static Dictionary<string, byte[]> UnpackZipInMemory(byte[] archiveData)
		{
			Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

			using (MemoryStream memoryStream = new MemoryStream(archiveData))
			{
				ZipFile zip = new ZipFile(memoryStream);

				if (zip.Count > 0)
				{
					foreach (ZipEntry item in zip)
					{
						byte[] bytes = new byte[item.Size];
						zip.GetInputStream(item).Read(bytes, 0, bytes.Length);

						files.Add(item.Name, bytes);
					}
				}
			}

			return files;
		}

		/// <summary>
		/// Returns the contents of the first entry only, or null when the archive has no entries;
		/// the break after one entry stops the loop.
		/// </summary>
		public static byte[] ExtractZipSingleEntry(byte[] srcBuf)
		{
			byte[] writeBytes = null;
			using(MemoryStream ms = new MemoryStream(srcBuf))
			{
				ZipFile zipFile = new ZipFile(ms);
				if(zipFile.Count > 0 && ms.CanRead)
				{
					foreach(ZipEntry item in zipFile)
					{
						Stream fileStream = zipFile.GetInputStream(item);

						using(MemoryStream destStream = new MemoryStream())
						{
							while(fileStream.CanRead)
							{
								byte[] readBytes = new byte[1024 * 1024];
								int readedBytes = fileStream.Read(readBytes, 0, readBytes.Length);
								if(readedBytes <= 0)
									break;

								destStream.Write(readBytes, 0, readedBytes);
							}

							writeBytes = destStream.ToArray();
						}

						break;
					}
				}
			}

			return writeBytes;
		}

		/// <summary>
		/// Reads the signature length from the current position, then rewinds to offset 0 whatever
		/// the starting position was; a stream shorter than the signature throws.
		/// </summary>
		public static Boolean CheckStreamPacked(Stream s)
		{
			if(s.Length < XML_SIGN_DATA.Length)
				throw new InvalidOperationException("Stream is too short");

			byte[] bytes = new byte[XML_SIGN_DATA.Length];
			s.Read(bytes, 0, bytes.Length);
			s.Seek(0, SeekOrigin.Begin);
			return ArrayCompare(XML_SIGN_DATA, bytes);
		}

		/// <summary>
		/// Same check as CheckStreamPacked, on an array's first bytes.
		/// </summary>
		public static Boolean CheckBlockPacked(Byte[] blk)
		{
			if(blk.Length < XML_SIGN_DATA.Length)
				throw new InvalidOperationException("Stream is too short");

			byte[] bytes = new byte[XML_SIGN_DATA.Length];
			Array.Copy(blk, bytes, bytes.Length);
			return ArrayCompare(XML_SIGN_DATA, bytes);
		}

		/// <summary>
		/// On success the layout is signature, 4-byte original length, LZMA86 data, then the
		/// 13-byte trailer when setver fits, with the head masked. Returns true with inBuf itself
		/// when it is already signed or is a CAdES signature or encryption buffer, and false for
		/// null input or an encoder error.
		/// </summary>
		public static unsafe bool PackXmlLZMA(byte[] inBuf, out byte[] outBuf)
		{
			if(inBuf == null)
			{
				outBuf = null;
				return false;
			}

			// The signature test runs only on buffers longer than the header; shorter ones go
			// straight to the type check.
			if(inBuf.Length > XML_SIGN_DATA.Length + 4)
			{
				bool isPacked = true;
				for(int i = 0; i < XML_SIGN_DATA.Length; i++)
				{
					if(inBuf[i] != XML_SIGN_DATA[i])
					{
						isPacked = false;
						break;
					}
				}

				if(isPacked)
				{
					outBuf = inBuf;
					return true;
				}
			}

			USCBuffType inBufType = UniCryptWrapper.Buffer_GetType(inBuf);

			if(inBufType == USCBuffType.BUF_CADES_CRYPT || inBufType == USCBuffType.BUF_CADES_SIGN)
			{
				outBuf = inBuf;
				return true;
			}

            // Capacity is the input plus about 5% plus 64 KiB: for 1000 bytes, 1000 / 20 * 21 +
            // 65536 = 66586.
            uint lzmaBound = (uint)inBuf.Length / 20 * 21 + (1 << 16);
            int lzmaLevel = 5;
			// Dictionary size is the length rounded up to the next 10 KiB step, clamped to 10..100
			// KiB: 1000 bytes gives 10240, and 500000 bytes gives 49 * 10240, capped to 102400.
			uint lzmaDic = (uint)Math.Max(Math.Min((inBuf.Length / ((1 << 10) * 10) + 1) * (1 << 10) * 10, (1 << 10) * 100), (1 << 10) * 10);

			try
			{
				outBuf = new byte[lzmaBound + XML_SIGN_DATA.Length + 4];
			}
			catch
			{
				// When the full allocation fails for a bound over 10000000, one retry uses half
				// the capacity, and the encoder then sees the halved lzmaBound as its limit.
				if(lzmaBound > 10000000)
				{
					lzmaBound /= 2;
					outBuf = new byte[lzmaBound + XML_SIGN_DATA.Length + 4];
				}
				else
					throw;
			}

			int rv;

			// The encoder writes after the header slot, which is filled only once encoding
			// succeeds.
			fixed(byte* pDst = &outBuf[XML_SIGN_DATA.Length + 4])
			{
				fixed(byte* pSrc = &inBuf[0])
				{
					rv = Lzma86_Encode(pDst, ref lzmaBound, pSrc, (uint)inBuf.Length, lzmaLevel, lzmaDic, SZ_FILTER_NO);
				}

				byte rnd;
				// setver may append the 13-byte trailer and grow lzmaBound by 13; encode_v1 then
				// covers data plus trailer. With no room for the trailer, or under 64 encoded
				// bytes, ptree masks the first 160 bytes instead. This runs before rv is checked.
				if(setver(pDst, outBuf.Length - XML_SIGN_DATA.Length - 4, ref lzmaBound, cCurrentVersion, out rnd))
				{
					encode_v1(pDst, (int)lzmaBound, rnd);
				}
				else
					ptree(pDst, (int)lzmaBound);
			}

			// Result 7 (SZ_ERROR_OUTPUT_EOF) means the data did not fit the bound; a copy of the
			// unsigned input is returned with true, and unpackers pass it through because it lacks
			// the signature.
			if (rv == 0x07)
			{
				//Массив оказался не упакован, возвращаем перевый массив
				Array.Resize(ref outBuf,inBuf.Length);
				Buffer.BlockCopy(inBuf, 0, outBuf, 0, outBuf.Length);
				return true;
			}

			if(rv != 0)
				return false;

			// Trims to the final encoded length, trailer included, plus the header, then fills in
			// the signature and the original length.
			Array.Resize(ref outBuf, (int)lzmaBound + XML_SIGN_DATA.Length + 4);
			Buffer.BlockCopy(XML_SIGN_DATA, 0, outBuf, 0, XML_SIGN_DATA.Length);
			Buffer.BlockCopy(BitConverter.GetBytes(inBuf.Length), 0, outBuf, XML_SIGN_DATA.Length, 4);

			return true;
		}

		/// <summary>
		/// Unpacks a signed stream into sOut, reading only a head and a tail window to find the
		/// trailer and undo the masking; for LZMACompressCurVer the payload is then decoded as a
		/// stream, otherwise it is read whole into memory and decoded with Lzma86_Decode. sOut is
		/// rewound to 0 on success.
		/// </summary>
		public static unsafe bool UnpackXMLStream(Stream sIn, Stream sOut)
		{
			sIn.Seek(XML_SIGN_DATA.Length + 4, SeekOrigin.Begin);

			int encodedHeadTailSize = ENCODED_HEAD_TAIL_SIZE;
			// The window is 1037 = 2 * ENCODED_HEAD_TAIL_SIZE + VERSION_DATA_SIZE bytes; a shorter
			// payload shrinks it, e.g. a 500-byte payload gives a head of (500 - 13) / 2 = 243 and
			// a 499-byte buffer.
			int tailSize = 1037;

			if(sIn.Length < (tailSize + XML_SIGN_DATA.Length + 4))
			{
				tailSize = (int)(sIn.Length - XML_SIGN_DATA.Length - 4);
				encodedHeadTailSize = (tailSize - VERSION_DATA_SIZE) / 2;
			}

			byte[] bytes = new byte[encodedHeadTailSize * 2 + VERSION_DATA_SIZE];

			// The buffer is head, then tail plus trailer read from the end, so the trailer sits
			// where getver looks and encode_v1 on this buffer pairs each head byte with the same
			// tail byte it used over the full payload.
			sIn.Read(bytes, 0, encodedHeadTailSize);
			sIn.Seek(-encodedHeadTailSize - VERSION_DATA_SIZE, SeekOrigin.End);
			sIn.Read(bytes, encodedHeadTailSize, encodedHeadTailSize + VERSION_DATA_SIZE);

			short ver;
			byte rnd;

			byte[] headTail = null;
            fixed(byte* pSrc = &bytes[0])
            {
                if(getver(pSrc, bytes.Length, out ver, out rnd))
                {
                    // Versions 1 and LZMACompressCurVer use encode_v1 with the trailer's random
                    // byte; anything else, including a missing trailer with ver -1, falls back to
                    // ptree.
                    if(ver == LZMACompressCurVer || ver == 1)
                    {
                        encode_v1(pSrc, bytes.Length, rnd);
                    }
                    else
                        ptree(pSrc, bytes.Length);
                }
                else
                    ptree(pSrc, bytes.Length);
            }

			// Only the head is changed by unmasking, so this is the part the decoder must see in
			// place of the stored bytes.
			headTail = new byte[encodedHeadTailSize];
			Array.Copy(bytes, headTail, headTail.Length);

			if(ver == LZMACompressCurVer)
			{
				sIn.Seek(XML_SIGN_DATA.Length + 4, SeekOrigin.Begin);
                // The wrapper gets the decoded head and the payload offset, so the decoder reads
                // the unmasked head instead of the stream's first masked bytes.
                using(CprsStreamWrap src = new CprsStreamWrap(sIn, headTail, XML_SIGN_DATA.Length + 4))
				{
					using(CprsStreamWrap dst = new CprsStreamWrap(sOut))
					{
						string resMsg;
						int rv2 = LZMANewProc(LZMAProcType.Unpack, src, dst, out resMsg);

						if(rv2 != SZ_OK)
							return false;
					}
				}

				sOut.Seek(0, SeekOrigin.Begin);
			}
			else
			{
				// Reads the 4-byte original length from the header to size the output.
				sIn.Seek(XML_SIGN_DATA.Length, SeekOrigin.Begin);
				byte[] bytes2 = new byte[4];
				sIn.Read(bytes2, 0, bytes2.Length);
				UInt32 uncompressedBytesCnt = BitConverter.ToUInt32(bytes2, 0);
				byte[] tmpDst = new byte[uncompressedBytesCnt];

				// The trailer's 13 bytes are left out of the encoded data.
				byte[] inStreamData = new byte[sIn.Length - XML_SIGN_DATA.Length - 4 - VERSION_DATA_SIZE];
				uint inStreamDataSz = (uint)inStreamData.Length;

				if(headTail != null)
				{
					// Puts the decoded head first, skips the same number of masked bytes in the
					// stream and reads the rest after it.
					Array.Copy(headTail, inStreamData, headTail.Length);
					sIn.Seek(headTail.Length, SeekOrigin.Current);
					sIn.Read(inStreamData, headTail.Length, inStreamData.Length - headTail.Length);
				}
				else
                    sIn.Read(inStreamData, 0, inStreamData.Length);

				fixed(byte* pDst = &tmpDst[0])
				{
					fixed(byte* pSrc = &inStreamData[0])
					{
						int rv = Lzma86_Decode(pDst, ref uncompressedBytesCnt, pSrc, ref inStreamDataSz);
						if(rv != 0)
							return false;
					}
				}

				sOut.Seek(0, SeekOrigin.Begin);
				sOut.Write(tmpDst, 0, tmpDst.Length);
			}

			return true;
		}

		/// <summary>
		/// Decodes a signed buffer into a new array sized by the header's length field; short or
		/// unsigned input gives false with outBuf null. Unmasking is done in place on inBuf, and
		/// the same self-inverse transform is applied again on each later return path to put the
		/// bytes back.
		/// </summary>
		public static unsafe bool UnpackXmlLZMA(byte[] inBuf, out byte[] outBuf)
		{
			outBuf = null;
			if(inBuf.Length < XML_SIGN_DATA.Length + 4)
				return false;

			for(int i = 0; i < XML_SIGN_DATA.Length; i++)
			{
				if(inBuf[i] != XML_SIGN_DATA[i])
					return false;
			}

			UInt32 uncompressedBytesCnt = BitConverter.ToUInt32(inBuf, XML_SIGN_DATA.Length);
            outBuf = new byte[uncompressedBytesCnt];

			int rv = 0;
			// rv2 becomes 0 only when encode_v1 was used; it later picks the transform that
			// re-masks inBuf and the size check that applies.
			int rv2 = 1;
			fixed(byte* pSrc = &inBuf[XML_SIGN_DATA.Length + 4])
			{
				UInt32 dstDataSize = (uint)outBuf.Length;
				UInt32 srcDataSize = (uint)(inBuf.Length - XML_SIGN_DATA.Length - 4);
                // Lzma86_Decode updates srcDataSize through ref, so the original payload size is
                // kept here to re-apply encode_v1 over the same range.
                UInt32 srcDataSizePc = srcDataSize;

                ulong uncompressedSZ;
                short ver = 0;
                byte rnd = 0;
                if(getver(pSrc, (int)srcDataSize, out ver, out rnd))
                {
                    if(ver == LZMACompressCurVer || ver == 1)
                    {
                        encode_v1(pSrc, (int)srcDataSize, rnd);
                        rv2 = 0;
                    }
                    else
                        ptree(pSrc, (int)srcDataSize);
                }
                else
                    ptree(pSrc, (int)srcDataSize);

                if (ver == LZMACompressCurVer)
                {
                    uncompressedSZ = dstDataSize;
                    rv = 0;

                    CprsStreamWrap sourceStream = null;
                    CprsStreamWrap destStream = null;
                    try
                    {
                        // The decoder reads the payload minus the 13-byte trailer
                        // (SZ_ERROR_PROGRESS + 1 + 2) and writes straight into outBuf, whose size
                        // comes from the header.
                        using (MemoryStream inMS = new MemoryStream(inBuf, XML_SIGN_DATA.Length + 4, (int)srcDataSize - SZ_ERROR_PROGRESS - 1 - 2))
                        using (MemoryStream outMS = new MemoryStream(outBuf, 0, (int)dstDataSize))
                        {
                            sourceStream = new CprsStreamWrap(inMS);
                            destStream = new CprsStreamWrap(outMS);

                            string resMsg;
                            rv = LZMANewProc(LZMAProcType.Unpack, sourceStream, destStream, out resMsg);
                            // Any nonzero native result becomes SZ_ERROR_FAIL; uncompressedSZ was
                            // set to the expected size, so only rv can fail the check below.
                            rv = rv == 0 ? 0 : SZ_ERROR_FAIL;
                            outMS.Flush();
                        }
                        GcHelper.CollectAndWaitForPendingFinalizers();
                    }
                    finally
                    {
                        if (sourceStream != null)
                            sourceStream.Dispose();
                        if (destStream != null)
                            destStream.Dispose();
                    }
                }
                else
                {
                    rv = Lzma86_GetUnpackSize(pSrc, srcDataSize, out uncompressedSZ);
                }
				// On a bad result or a size that disagrees with the header, re-masks inBuf the
				// same way it was unmasked before returning false.
				if (rv != 0 || uncompressedSZ != dstDataSize)
				{
                    if(rv2 == 0)
                        encode_v1(pSrc, (int)srcDataSize, rnd);
                    else
                        ptree(pSrc, (int)srcDataSize);

                    return false;
				}

                if (ver != LZMACompressCurVer)
                {
                    fixed (byte* pDst = &outBuf[0])
                    {
                        rv = Lzma86_Decode(pDst, ref dstDataSize, pSrc, ref srcDataSize);
                    }
                }

                if (rv2 == 0)
                    encode_v1(pSrc, (int)srcDataSizePc, rnd);
                else
                    ptree(pSrc, (int)srcDataSize);

                if (ver == LZMACompressCurVer && uncompressedSZ > 0)
                    return true;

                // A payload without a trailer must be consumed whole, one with a trailer all but
                // its 13 bytes, and in both cases outBuf must be filled exactly.
                if (rv != 0 || (rv2 != 0 ? 
                            (srcDataSize != (inBuf.Length - XML_SIGN_DATA.Length - 4)) : 
                            ((srcDataSize + VERSION_DATA_SIZE) != (inBuf.Length - XML_SIGN_DATA.Length - 4))) || dstDataSize != outBuf.Length)
                        return false;
            }

			return true;
		}

		/// <summary>
		/// XORs at most the first 160 bytes with XOR_DATA, cycled over its length; applying it
		/// twice restores the data.
		/// </summary>
		unsafe static void ptree(byte* pBuffer, int pSize)
		{
			const int defSize = 160;
			int sz = pSize > defSize ? defSize : pSize;
			for(int i = 0; i < sz; i++)
			{
				pBuffer[i] ^= XOR_DATA[i % XOR_DATA.Length];
			}
		}

		/// <summary>
		/// Same as the overload above with a table chosen by the caller, used by UnpackEx for the
		/// method byte.
		/// </summary>
		unsafe static void ptree(byte* pBuffer, int pSize, byte[] xorData)
		{
			const int defSize = 160;
			int sz = pSize > defSize ? defSize : pSize;
			for(int i = 0; i < sz; i++)
			{
				pBuffer[i] ^= xorData[i % xorData.Length];
			}
		}

		/// <summary>
		/// Appends a 13-byte trailer after pPckSz data bytes: a 10-byte ASCII marker XORed with the
		/// 10 data bytes before it, a random byte, and pVer XORed with the 16-bit value 12 bytes
		/// before the data end. Needs pVer above 0, at least 64 data bytes and 13 spare bytes
		/// within pSz; otherwise returns false with pRnd 0 and pPckSz unchanged. On success pPckSz
		/// grows by 13.
		/// </summary>
		unsafe static bool setver(byte* pBuf, int pSz, ref UInt32 pPckSz, short pVer, out byte pRnd)
		{
			pRnd = 0;
			if(pVer <= 0)
				return false;
			if(pPckSz < 64)
				return false;
			if(pPckSz + 10 + 1 + 2 > pSz)
				return false;

			byte[] dat = Encoding.ASCII.GetBytes("1234567890");
            System.IntPtr ptPos = (System.IntPtr)(pBuf + pPckSz);
			Marshal.Copy(dat, 0, ptPos, dat.Length);

			byte* pKey = pBuf + pPckSz - SZ_ERROR_PROGRESS;
			byte* pDest = pBuf + pPckSz;
			for(uint i = 0; i < 10; i++)
			{
                pDest[i] ^= pKey[i];
			}

			// Next(255) gives 0..254 and zero becomes 1, so a nonzero pRnd also tells callers such
			// as PackedProcTail that a trailer was written.
			byte rnd = (byte)new Random().Next(255);
			if(rnd == 0)
				rnd = 1;

			pBuf[pPckSz + SZ_ERROR_PROGRESS] = rnd;
			*(short*)(pBuf + pPckSz + SZ_ERROR_PROGRESS + 1) = (short)(pVer ^ (*(short*)(pBuf + pPckSz - SZ_ERROR_PROGRESS - 1 - 1)));

			pPckSz += 13;
			pRnd = rnd;

			return true;
		}

		/// <summary>
		/// Reverses setver on the last 13 bytes of a pSz-byte buffer: unmasks the marker with the
		/// 10 bytes before it, compares it to the expected text, and on a match returns the random
		/// byte at pSz - 3 and the version unmasked with the short at pSz - 25. Buffers under 77
		/// bytes, or a mismatch, give false with pVer -1.
		/// </summary>
		unsafe static bool getver(byte* pBuf, int pSz, out short pVer, out byte pRnd)
		{
			//Проверим наличие маркера 10 байт
			pVer = -1;
			pRnd = 0;
			if(pSz < 64 + 10 + 1 + 2)
				return false;

			byte[] marker = new byte[10];
            System.IntPtr ptPos = (System.IntPtr)(pBuf + pSz - SZ_ERROR_PROGRESS - 1 - 2);
            Marshal.Copy(ptPos, marker, 0, marker.Length);

			//Скользящая XOR
			byte* pKey = pBuf + pSz - SZ_ERROR_PROGRESS - 1 - 2 - SZ_ERROR_PROGRESS;
			for(int i = 0; i < SZ_ERROR_PROGRESS; i++)
			{
				marker[i] ^= pKey[i];
			}

			byte[] compDat = Encoding.ASCII.GetBytes("1234567890");
			if(!ArrayCompare(marker, compDat))
				return false;

			pRnd = *(pBuf + pSz - 1 - 2);
			short packedVer = *(short*)(pBuf + pSz - 2);

			pVer = (short)(packedVer ^ (*(short*)(pBuf + pSz - SZ_ERROR_PROGRESS - 1 - 2 - SZ_ERROR_PROGRESS - 2)));

			return true;
		}

		/// <summary>
		/// XORs the first half of the data before the trailer, capped at 512 bytes, with the same
		/// number of bytes ending just before the trailer, each also XORed with pRnd; the two
		/// ranges never overlap, so a second call restores the head. Example: pSz 1037 gives encSz
		/// 1024, head bytes 0..511 mixed with 512..1023, trailer at 1024..1036.
		/// </summary>
		unsafe static void encode_v1(byte* pBuf, int pSz, byte pRnd)
		{
			int encSz = pSz - SZ_ERROR_PROGRESS - 1 - 2;
			if(encSz > 1024)
				encSz = 1024;

			int encodeSz = encSz / 2;
			byte* pData1 = pBuf;
			byte* pData2 = pBuf + pSz - SZ_ERROR_PROGRESS - 1 - 2 - encodeSz;

			for(int i = 0; i < encodeSz; i++)
			{
				pData1[i] ^= (byte)(pData2[i] ^ pRnd);
			}
		}

		/// <summary>
		/// Runs the native streaming encoder or decoder over the wrapped streams; res gets the
		/// native message only when one was written, and the native status is returned, SZ_OK on
		/// success as callers test it.
		/// </summary>
		public static int LZMANewProc(LZMAProcType procType, CprsStreamWrap inStreamWrap, CprsStreamWrap outStreamWrap, out string res)
		{
			res = null;
			int rv;

			const int resBufSz = 400000;
			StringBuilder sbRes = new StringBuilder(resBufSz);

			if(procType == LZMAProcType.Pack)
			{
				rv = MakeEncode(inStreamWrap, outStreamWrap, sbRes);
			}
			else
			{
				rv = MakeDecode(inStreamWrap, outStreamWrap, sbRes);
			}

			if(sbRes.Length > 0)
				res = sbRes.ToString();

			return rv;
		}

		/// <summary>
		/// Only signed data is decoded: the stream is placed past the signature and 4-byte length,
		/// and on SZ_OK the decoder's whole output replaces data. Unsigned input or a failure
		/// returns data unchanged, and no masking is undone here.
		/// </summary>
		public static byte[] UnpackRawLZMA(byte[] data)
		{
			if(XML_SIGN.Length > data.Length)
				return data;

			// Each byte is compared with the UTF-16 code of the signature character, which matches
			// the encoded bytes because the signature is ASCII.
			for(int i = 0; i < XML_SIGN.Length; i++)
			{
				if(data[i] != XML_SIGN[i])
					return data;
			}

			using(MemoryStream inStream = new MemoryStream(data))
			using(MemoryStream outStream = new MemoryStream())
			using(CprsStreamWrap sourceStream = new CprsStreamWrap(inStream))
			using(CprsStreamWrap destStream = new CprsStreamWrap(outStream))
			{
				sourceStream.Seek(XML_SIGN.Length + 4, 0);

				string resMsg;
				int rv = LZMANewProc(LZMAProcType.Unpack, sourceStream, destStream, out resMsg);

				if(rv == SZ_OK)
					data = outStream.ToArray();
			}

			return data;
		}

		/// <summary>
		/// Returns signed input as is; otherwise returns the native streaming encoder's output, or
		/// the original array when encoding fails. No trailer or masking is added here.
		/// </summary>
		public static byte[] PackToRawLZMA(byte[] data)
		{
			if(XML_SIGN.Length <= data.Length)
			{
				bool isPacked = true;

				for(int i = 0; i < XML_SIGN.Length; i++)
				{
					if(data[i] != XML_SIGN[i])
					{
						isPacked = false;
						break;
					}
				}

				if(isPacked)
					return data;
			}

			using(MemoryStream inStream = new MemoryStream(data))
			using(MemoryStream outStream = new MemoryStream())
			using(CprsStreamWrap sourceStream = new CprsStreamWrap(inStream))
			using(CprsStreamWrap destStream = new CprsStreamWrap(outStream))
			{
				string resMsg;
				int rv = LZMANewProc(LZMAProcType.Pack, sourceStream, destStream, out resMsg);

				if(rv == SZ_OK)
					data = outStream.ToArray();
			}

			return data;
		}

		/// <summary>
		/// Encodes inStream into outStream, then adds the trailer and masks the head in place
		/// through PackedProcTail, which seeks, reads and writes outStream. An encoder error is
		/// logged with the native message and returns false.
		/// </summary>
		public static Boolean PackXmlStream(Stream inStream, Stream outStream)
		{
			string resMsg;
			int rv = LZMANewProc(LZMAProcType.Pack, new CprsStreamWrap(inStream), new CprsStreamWrap(outStream), out resMsg);

			if(rv != SZ_OK)
			{
				Logger.LogError("ZipPacker.PackXmlStream", resMsg);
				return false;
			}

			PackedProcTail(outStream);

			return true;
		}

		/// <summary>
		/// Adds a trailer with version LZMACompressCurVer after the last 64 bytes of the stream and
		/// masks the head of the payload after the header, the layout UnpackXMLStream reads.
		/// </summary>
		unsafe static Boolean PackedProcTail(Stream stream)
		{
			uint prefixSize = 64;

			int suffixSize = 100;
			// In a stream under 64 bytes setver rejects the short prefix, no trailer is written,
			// and rnd stays 0 so ptree is used.
			if(stream.Length < prefixSize)
			{
				prefixSize = (uint)stream.Length;
			}

			stream.Seek(-prefixSize, SeekOrigin.End);
			byte[] bytes = new byte[64 + suffixSize];

			uint readedBytes = (uint)stream.Read(bytes, 0, (int)prefixSize);

			//Запакованный поток шифруется XOR-ом, так что данные затираются
			//Для корректной работы при расшифровке необходимо перезаписать первые bytes.Length < 64 ? bytes.Length : 64 байт исходного файла
			byte rnd;

			fixed(byte* pBuffer = &bytes[0])
			{
				short ver = LZMACompressCurVer;
				// setver keys the marker from the stream's last 10 bytes and writes the trailer
				// after them in bytes, growing prefixSize from 64 to 77.
				setver(pBuffer, bytes.Length, ref prefixSize, ver, out rnd);
				readedBytes = prefixSize;
			}

			// Only the 13 trailer bytes past offset 64 are appended, since the 64 data bytes
			// already sit at the stream's end.
			if(readedBytes > 64)
			{
				stream.Seek(0, SeekOrigin.End);
				stream.Write(bytes, 64, (int)readedBytes - 64);
			}

			// 525 bytes: a 512-byte tail plus the 13-byte trailer, so the window matches the one
			// UnpackXMLStream assembles.
			const int tailSize = 1037 - 512;

			byte[] encodeData = new byte[ENCODED_HEAD_TAIL_SIZE + tailSize];
			stream.Seek(XML_SIGN_DATA.Length + 4, SeekOrigin.Begin);
			int readBytes = encodeData.Length;

			if (rnd > 0)
			{
				// A payload shorter than the window is read contiguously; encode_v1 then splits it
				// in halves, as UnpackXMLStream's shrunken window does.
				if (stream.Length - XML_SIGN_DATA.Length - 4 < encodeData.Length)
				{
					readBytes = stream.Read(encodeData, 0, encodeData.Length);
				}
				else
				{
					stream.Read(encodeData, 0, ENCODED_HEAD_TAIL_SIZE);
					stream.Seek(-tailSize, SeekOrigin.End);
					stream.Read(encodeData, ENCODED_HEAD_TAIL_SIZE, tailSize);
				}
			}
			else
				readBytes = stream.Read(encodeData, 0, encodeData.Length);

			fixed (byte* pSrc = &encodeData[0])
			{
				if(rnd > 0)
					encode_v1(pSrc, readBytes, rnd);
				else
					ptree(pSrc, readBytes);
			}

			stream.Seek(XML_SIGN_DATA.Length + 4, SeekOrigin.Begin);
			// Both transforms change only the head, so writing back at most 512 bytes at the
			// payload start is enough.
			stream.Write(encodeData, 0, Math.Min(ENCODED_HEAD_TAIL_SIZE, readBytes));

			return true;
		}

		/// <summary>
		/// Passes mode 2 and both file names to the native routine; any nonzero result means
		/// failure, and the message text is discarded.
		/// </summary>
		public static Boolean UnPackFileOnDisk(string inFile,string outFile)
		{
			StringBuilder sbRes = new StringBuilder(1000000);
			int res = ExternCallForFiles(2, inFile, outFile, sbRes);
			if(res != 0)
				return false;
			return true;
		}

		/// <summary>
		/// Compares four bytes at a time, then the rest bytewise: 11-byte arrays take two 4-byte
		/// compares and three byte compares. Two empty arrays compare equal.
		/// </summary>
		public unsafe static Boolean ArrayCompare(Byte[] a, Byte[] b)
		{
			if(a.Length != b.Length)
				return false;
			int j = a.Length;
			fixed(Byte* buf1 = a, buf2 = b)
			{
				Int32* pB1 = (Int32*)buf1;
				Int32* pB2 = (Int32*)buf2;
				while(j >= 4)
				{
					if(*pB1 != *pB2)
						return false;
					pB1++;
					pB2++;
					j -= 4;
				}
				Byte* pB12 = (Byte*)pB1;
				Byte* pB22 = (Byte*)pB2;
				while(j > 0)
				{
					if(*pB12 != *pB22)
						return false;
					pB12++;
					pB22++;
					j--;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads [4-byte original length][LZMA86 data] with no signature or masking, as PackLZMA
		/// writes it, and fails if the block's recorded size disagrees with the prefix. Input under
		/// 4 bytes throws.
		/// </summary>
		public unsafe static Boolean UnpackLZMA(Byte[] inBuf, out Byte[] outBuf)
		{
			outBuf = null;
			UInt32 uncompressedBytesCnt = BitConverter.ToUInt32(inBuf, 0);
			outBuf = new Byte[uncompressedBytesCnt];
			fixed(byte* pSrc = &inBuf[4])
			{
				UInt32 dstDataSize = (uint)outBuf.Length;
				UInt32 srcDataSize = (uint)(inBuf.Length - 4);
				ulong uncompressedSZ;
				int rv = Lzma86_GetUnpackSize(pSrc, srcDataSize, out uncompressedSZ);
				if(rv != 0 || uncompressedSZ != dstDataSize)
					return false;
				fixed(byte* pDst = &outBuf[0])
				{
					rv = Lzma86_Decode(pDst, ref dstDataSize, pSrc, ref srcDataSize);
					if(rv != 0)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes a 4-byte original length then LZMA86 data, with the same bound and dictionary
		/// sizing as PackXmlLZMA but no signature, trailer or masking; any nonzero encoder result,
		/// including the output limit, returns false.
		/// </summary>
		public unsafe static Boolean PackLZMA(Byte[] inBuf, out Byte[] outBuf)
		{
			if(inBuf == null)
			{
				outBuf = null;
				return false;
			}
			UInt32 outSize = ((uint)inBuf.Length / 20) * 21 + (1 << 16);
			int lzmaLevel = 5;
			uint lzmaDic = (uint)Math.Max(Math.Min((inBuf.Length / ((1 << 10) * 10) + 1) * (1 << 10) * 10, (1 << 10) * 100), (1 << 10) * 10);
			outBuf = new byte[outSize + 4];
			int rv;
			fixed(byte* pDst = &outBuf[4])
			{
				fixed(byte* pSrc = &inBuf[0])
				{
					rv = Lzma86_Encode(pDst, ref outSize, pSrc, (uint)inBuf.Length, lzmaLevel, lzmaDic, SZ_FILTER_NO);
				}
			}
			if(rv != 0)
				return false;
			Array.Resize(ref outBuf, (int)outSize + 4);
			Buffer.BlockCopy(BitConverter.GetBytes((int)inBuf.Length), 0, outBuf, 0, 4);
			return true;
		}
	}
}
