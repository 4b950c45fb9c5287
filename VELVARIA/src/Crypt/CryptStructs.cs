/*
 * Defines the fixed-layout structures that are marshaled to and from native code: a certificate
 * request description, an OCSP response, a revoked-certificate entry and CRL details, plus
 * constants and bit tests for CAdES verification results and a pointer/length buffer record. Pack
 * = 1 and sequential layout mean no padding, so field order and each SizeConst decide the byte
 * layout, and any change shifts every later field. Times are held as seconds since 1970 in
 * pointer-sized unsigned fields. Read-only properties turn these into DateTime, and set-only
 * properties turn a DateTime back into seconds. UACADESConst.VrToCryptError reduces a verification
 * bit mask to a single CryptErrors value.
 */
using System;
using System.Runtime.InteropServices;


namespace VELVARIA.Crypt
{

    /// <summary>
    /// Request description whose fields are laid out in the same order and with the same sizes that
    /// the native side expects; call Init to give every field a value before use.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UAReqInfo
    {
        /// <summary>
        /// Marshaled as an inline block of 65 bytes; Init creates both arrays at exactly that
        /// length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
        public byte[] keyIdentifier;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
        public byte[] subjectKeyIdentifier;
        /// <summary>
        /// Marshals the TenSigningScheme enum as a 4-byte integer.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]

        public TenSigningScheme paramsId;

        /// <summary>
        /// Each ByValTStr string is an inline buffer of SizeConst characters, one byte per
        /// character because the layout uses the default ANSI charset, and the last position holds
        /// the terminator. A 15-slot field therefore keeps at most 14 characters, and longer text
        /// is cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string EDRPOU;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string DRFO;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Email;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string PostalCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Obl;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Rayon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Adres;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Tel;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Qualifier;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Surname;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string GivenName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string OrganizationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string OrganizationalUnitName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string EDDRU;
        /// <summary>
        /// Plain 4-byte integers; Init sets these flags to 0 or 1.
        /// </summary>
        public int KeyUsage;
        public int ExtKeyUsage;
        public int IsQualified;
        public int isKeyInDevice;
        public int HasLimitValue;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string CurrencyCode;
        public int Amount;
        public int Exponent;

        /// <summary>
        /// Allocates the two key-identifier arrays and sets every other field, so the struct can be
        /// marshaled without null arrays.
        /// </summary>
        public void Init()
        {

            keyIdentifier = new byte[65];
            subjectKeyIdentifier = new byte[65];

            //байтовый массив с именем keyIdentifier содержит 65 элементов. Присваиваем первому элементу этого массива (с индексом 0) значение 0.
            keyIdentifier[0] = 0;

            //байтовый массив с именем subjectKeyIdentifier также содержит 65 элементов. Присваиваем первому элементу этого массива также значение 0.
            subjectKeyIdentifier[0] = 0;

            // All text fields start empty, so only the fields a caller fills in carry data.
            paramsId = TenSigningScheme.enOTHER_SCHEME;
            EDRPOU = "";
            DRFO = "";
            Name = "";
            Email = "";
            Title = "";
            PostalCode = "";
            Obl = "";
            Rayon = "";
            Adres = "";
            Tel = "";
            Qualifier = "";
            Surname = "";
            GivenName = "";
            SerialNumber = "";
            OrganizationName = "";
            OrganizationalUnitName = "";
            // 0x20 | 0x40 | 0x80 = 0xE0, which is 224.
            KeyUsage = 0x20 | 0x40 | 0x80;
            ExtKeyUsage = 0;
            IsQualified = 1;
            HasLimitValue = 0;
            isKeyInDevice = 0;
            // "UAH" is three characters, which fits the 4-slot field together with its terminator.
            CurrencyCode = "UAH";
            Amount = 100;
            Exponent = 4;
        }
    };

    /// <summary>
    /// OCSP response details with fixed-size inline strings and pointer-sized time fields.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UAOCSPRespInfo
    {

        public int Status;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string CertID;
        public int CertStatus;
        /// <summary>
        /// UIntPtr is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one, so the size of this
        /// struct and the offsets of the fields after each time field depend on the process
        /// bitness.
        /// </summary>
        public UIntPtr RevocationDateTimeT;
        public int CrlReason;
        public UIntPtr ProducedAtTimeT;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string SignerKeyIdentifier;
        public UIntPtr ThisUpdateTimeT;
        /// <summary>
        /// Adds the stored seconds to 1970-01-01 without converting to local time, so 86400 gives
        /// 1970-01-02 00:00 with Kind Unspecified.
        /// </summary>
        public DateTime RevocationDate
        {
            get
            {
                return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(RevocationDateTimeT.ToUInt64());
            }
        }
        public DateTime ProducedAt
        {
            get
            {
                return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(ProducedAtTimeT.ToUInt64());
            }
        }
        public DateTime ThisUpdate
        {
            get
            {
                return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(ThisUpdateTimeT.ToUInt64());
            }
        }
    };

    /// <summary>
    /// One revoked-certificate entry. It pairs a serial number and a key identifier with revocation
    /// and invalidity times in seconds since 1970.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UARevCert
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string serialNumber;

        public UIntPtr revocationDate;
        [MarshalAs(UnmanagedType.I4)]
        public int crlReason;

        public UIntPtr invalidityDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]

        public string subjectKeyIdentifier;

        /// <summary>
        /// ToLocalTime treats the Unspecified epoch-based value as UTC, so the result is shifted
        /// into the machine's time zone, unlike GetinvalidityDate.
        /// </summary>
        public DateTime GetrevocationDate
        {
            get
            {
                var dt = new DateTime(1970, 1, 1, 0, 0, 0);
                dt = dt.AddSeconds(revocationDate.ToUInt64());
                return dt.ToLocalTime();
            }
        }
        /// <summary>
        /// Converts the value to UTC and stores whole seconds since 1970. Convert.ToUInt32 rounds
        /// fractional seconds and throws OverflowException for dates before 1970 or beyond the uint
        /// range, and a value with Kind Unspecified is treated as local by ToUniversalTime.
        /// </summary>
        public DateTime SetrevocationDate
        {
            set
            {
                var ts = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                TimeSpan diff = value.ToUniversalTime() - ts;
                revocationDate = new UIntPtr(Convert.ToUInt32(diff.TotalSeconds));
            }
        }
        /// <summary>
        /// Returns the raw epoch-based time with no local-time conversion.
        /// </summary>
        public DateTime GetinvalidityDate
        {
            get
            {
                return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(invalidityDate.ToUInt64());
            }

        }
    };

    /// <summary>
    /// CRL details: identifiers, update times, serial numbers, distribution and issuer locations,
    /// and issuer subject fields. The subject fields use the same sizes as in UAReqInfo.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UACRLinfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string keyIdentifier;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string issuer;
        public UIntPtr thisUpdate;
        public UIntPtr nextUpdate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]

        public string serialNum;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]

        public string baseSerialNum;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]

        public string freshestCrl;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]

        public string authorityKeyIdentifier;

        /// <summary>
        /// The two location fields have room for 255 characters each, more than the 64 allowed in
        /// the other long text fields.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]

        public string crlDistributionPoints;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]

        public string issuerCertLocation;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string EDRPOU;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string DRFO;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Email;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Title;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string PostalCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Obl;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Rayon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Adres;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Tel;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string Qualifier;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string iSurname;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string GivenName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string OrganizationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string OrganizationalUnitName;

        /// <summary>
        /// Same conversion as UARevCert.GetrevocationDate: seconds from 1970 treated as UTC, then
        /// shown in local time.
        /// </summary>
        public DateTime GetthisUpdate
        {
            get
            {
                var dt = new DateTime(1970, 1, 1, 0, 0, 0);
                dt = dt.AddSeconds(thisUpdate.ToUInt64());
                return dt.ToLocalTime();
            }
        }

        /// <summary>
        /// Mirrors GetthisUpdate for nextUpdate, so a round trip through SetnextUpdate and
        /// GetnextUpdate gives back a local time.
        /// </summary>
        public DateTime GetnextUpdate
        {
            get
            {
                var dt = new DateTime(1970, 1, 1, 0, 0, 0);
                dt = dt.AddSeconds(nextUpdate.ToUInt64());
                return dt.ToLocalTime();
            }
        }

        /// <summary>
        /// Same rules as UARevCert.SetrevocationDate: conversion to UTC, rounding to whole seconds,
        /// and OverflowException outside the uint range.
        /// </summary>
        public DateTime SetnextUpdate
        {
            set
            {
                var ts = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                TimeSpan diff = value.ToUniversalTime() - ts;
                nextUpdate = new UIntPtr(Convert.ToUInt32(diff.TotalSeconds));
            }
        }
    };

    /// <summary>
    /// Size limits, request flags and verification-result bits, all given as plain int constants
    /// with static helpers that test a result mask.
    /// </summary>
    public struct UACADESConst
    {
        public const int MAX_CADES_CERT = 20;
        public const int MAX_CADES_CRL = 20;
        public const int MAX_CADES_OCSP = 20;
        public const int MAX_ISSUER_DEPTH = 4;
        public const int MAX_CADES_CRL_REF = 10;
        public const int MAX_CADES_OCSP_REF = 10;
        /// <summary>
        /// Each wf flag is a separate power of two, so they combine with OR; wfSigningTime |
        /// wfPolicy is 3.
        /// </summary>
        public const int wfSigningTime = 1;
        public const int wfPolicy = 2;
        public const int wfSPURI = 4;
        public const int wfSPUserNotice = 8;
        public const int wfContentTS = 16;

        /// <summary>
        /// Three parts are checked: content signature, content timestamp and signature timestamp.
        /// Each part has four one-bit states (Ok, Unknown, Fail, Error) in its own group of four
        /// bits.
        /// </summary>
        public const int vrContentSignatureOk = 1;
        public const int vrContentSignatureUnknown = 2;
        public const int vrContentSignatureFail = 4;
        public const int vrContentSignatureError = 8;
        public const int vrContentTSOk = 16;
        public const int vrContentTSUnknown = 32;
        public const int vrContentTSFail = 64;
        public const int vrContentTSError = 128;
        public const int vrSignatureTSOk = 256;
        public const int vrSignatureTSUnknown = 512;
        public const int vrSignatureTSFail = 1024;
        public const int vrSignatureTSError = 2048;

        /// <summary>
        /// These helpers return the result masked to the bits of one part or one state, not a bool.
        /// Any nonzero value means a matching bit is set; for example, HasContentTS(273) is 16.
        /// </summary>
        public static int HasContentSignature(int vr)
        {
            return vr & (vrContentSignatureOk | vrContentSignatureUnknown | vrContentSignatureFail | vrContentSignatureError);
        }
        public static int HasContentTS(int vr)
        {
            return vr & (vrContentTSOk | vrContentTSUnknown | vrContentTSFail | vrContentTSError);
        }
        public static int HasSignatureTS(int vr)
        {
            return vr & (vrSignatureTSOk | vrSignatureTSUnknown | vrSignatureTSFail | vrSignatureTSError);
        }
        /// <summary>
        /// Besides the three Unknown bits, these masks also test 0x2000, 0x4000 and 0x8000
        /// respectively, above the named constants.
        /// </summary>
        public static int HasUnknown(int vr)
        {
            return vr & (vrContentSignatureUnknown | vrContentTSUnknown | vrSignatureTSUnknown | 0x2000);
        }
        public static int HasFail(int vr)
        {
            return vr & (vrContentSignatureFail | vrContentTSFail | vrSignatureTSFail | 0x4000);
        }

        public static int HasError(int vr)
        {
            return vr & (vrContentSignatureError | vrContentTSError | vrSignatureTSError | 0x8000);
        }

        public static CryptErrors VrToCryptError(int vr)
        {
            // Only two exact values count as success here: 1 (content signature ok alone) and 273
            // (1|16|256, all three ok). Any other value goes through the checks below in a fixed
            // order: an unknown content signature first, then errors, then failures. A value that
            // matches none of them ends in CRYPT_OK only if the content signature ok bit is set,
            // as in 33 (1|32, content ok with an unknown content timestamp); otherwise, as with 0,
            // it gives CRYPT_BAD_SIGN. For example, 65 (1|64) gives USC_TS_DIFHASH.
            if (vr == vrContentSignatureOk || vr == (vrContentSignatureOk | vrContentTSOk | vrSignatureTSOk))
            {
                return CryptErrors.CRYPT_OK;
            }
            int k = HasUnknown(vr);
            if (k != 0 && (k & vrContentSignatureUnknown) != 0)
            {
                return CryptErrors.CRYPT_BAD_SIGN;
            }
            // Errors are checked before failures, so a timestamp error hides a content signature
            // failure: 132 (4|128) returns USC_TS_DIFHASH, not CRYPT_BAD_SIGN.
            k = HasError(vr);
            if (k != 0)
            {
                if ((k & vrContentSignatureError) != 0)
                {
                    return CryptErrors.CRYPT_BAD_SIGN;
                }
                if ((k & vrContentTSError) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((k & vrSignatureTSError) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((k & 0x8000) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
            }
            // Reached only when no error bit is set. A content signature failure gives
            // CRYPT_BAD_SIGN, and a failure in either timestamp or in bit 0x4000 gives
            // USC_TS_DIFHASH.
            k = HasFail(vr);
            if (k != 0)
            {
                if ((k & vrContentSignatureFail) != 0)
                {
                    return CryptErrors.CRYPT_BAD_SIGN;
                }
                if ((k & vrContentTSFail) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((k & vrSignatureTSFail) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
                if ((k & 0x4000) != 0)
                {
                    return CryptErrors.USC_TS_DIFHASH;
                }
            }
            // With no unknown, error or fail bits left to decide, the result depends only on bit
            // 1, so 16 or 272 (timestamps ok, content not reported ok) gives CRYPT_BAD_SIGN.
            if ((vr & vrContentSignatureOk) == 0)
            {
                return CryptErrors.CRYPT_BAD_SIGN;
            }
            return CryptErrors.CRYPT_OK;
        }

    }



    /// <summary>
    /// A class, not a struct, so it is passed by reference. It carries a raw pointer and a length
    /// and does not manage the memory it points to.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UARecordP
    {

        public IntPtr data;

        public int datalen;
    };

    /// <summary>
    /// Pairs an array of UACADESInfo entries with a pointer/length buffer in one object.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UACADESInfoWrapper
    {

        public UACADESInfo[] infos;

        public UARecordP comBuf;
    };
}
