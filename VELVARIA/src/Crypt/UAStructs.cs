using System;
using System.Runtime.InteropServices;

namespace VELVARIA.Crypt
{
    // Records the signing library fills for the wrapper. Only the fields the program reads are
    // declared, written in the packed style of UACertInfo and UAReqInfo; the library's own header
    // is the authority for their native order and widths.

    /// <summary>
    /// Extended certificate information (owner, key identifiers, validity, service addresses).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    [Serializable]
    public struct UAExtCertInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string serialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string issuerID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string iUserSerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string subjectKeyIdentifier;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string UserSerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EDRPOU;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string DRFO;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EDDRU;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Surname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string GivenName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string OrganizationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Email;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Tel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)] public string Adres;
        /// <summary>
        /// Certificate level; the wrapper turns 6 into 0 after reading it.
        /// </summary>
        public int Type;
        [MarshalAs(UnmanagedType.I4)] public TenKeyUsage KeyUsage;
        /// <summary>
        /// Seconds since 1970-01-01, as in UACertInfo.
        /// </summary>
        public UIntPtr DateBeg;
        public UIntPtr DateEnd;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string accessOCSP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string accessTimeStamping;

        public DateTime GetDateBeg
        {
            get { return new DateTime(1970, 1, 1).AddSeconds(DateBeg.ToUInt64()).ToLocalTime(); }
        }

        public DateTime GetDateEnd
        {
            get { return new DateTime(1970, 1, 1).AddSeconds(DateEnd.ToUInt64()).ToLocalTime(); }
        }
    }

    /// <summary>
    /// One signer of a CAdES container. The records point into the common buffer the caller
    /// passes (or into pinned managed memory for the fields the caller writes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Serializable]
    public struct UACADESInfo
    {
        /// <summary>
        /// Which optional fields the library writes into a new signature.
        /// </summary>
        [Flags]
        public enum CMS_WRITEFIELDS : uint
        {
            contentTS = UACADESConst.wfContentTS
        }

        public uint writeFields;
        public UARecord content;
        public UARecord signerCert;
        public UARecord signature;
        public UARecord contentTS;
        public UARecord signatureTS;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = UACADESConst.MAX_CADES_OCSP)]
        public UARecord[] ocsps;
        public UARecord commonBuffer;
    }

    /// <summary>
    /// Timestamp (TSP response) information.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    [Serializable]
    public struct UATSInfo
    {
        [MarshalAs(UnmanagedType.I4)]
        public TenTspResponseStatus status;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string signerKeyIdentifier;
    }

    /// <summary>
    /// Subject of the OCSP responder, embedded in UAOCSPBasicResponseInfo. No field of it is read
    /// by the program.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    [Serializable]
    public struct UASubjectInfo
    {
    }
}
