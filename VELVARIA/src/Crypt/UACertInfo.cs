/*
 * Mirrors a native certificate-information record field by field for marshaling. It uses
 * sequential layout, 1-byte packing and fixed-size inline strings, so field order, types and
 * SizeConst values must match the native side exactly. The two date fields arrive as pointer-sized
 * integers counting seconds since the Unix epoch. GetDateBeg and GetDateEnd turn them into local
 * DateTime values.
 */
using System;
using System.Runtime.InteropServices;

namespace VELVARIA.Crypt
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  [Serializable]
  public struct UACertInfo
    {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Serial;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string EDRPOU;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string DRFO;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Email;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]  public string PostalCode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Obl;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Rayon;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Adres;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Tel;
    /// <summary>
    /// UIntPtr is 4 or 8 bytes depending on process bitness, which changes the offset of every
    /// later field.
    /// </summary>
    public UIntPtr DateBeg;
    public UIntPtr DateEnd;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Issuer;
    [MarshalAs(UnmanagedType.I4)] public Int32 Type;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string SerialUSC;
    [MarshalAs(UnmanagedType.U4)] public uint PKAlg;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string SN;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string IssuerSN;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string UnitName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EDDRU;

    public DateTime GetDateBeg
    {
      get
      {
        // The epoch DateTime has Unspecified kind, which ToLocalTime treats as UTC. For example, a
        // value of 86400 adds one day to the epoch and is then shifted by the local offset.
        var startDate = new DateTime(1970, 1, 1);
        var offset = startDate.AddSeconds(DateBeg.ToUInt64());
        return offset.ToLocalTime();
      }
    }

    public DateTime GetDateEnd
    {
      get
      {
        // Same conversion as GetDateBeg; a zero DateEnd yields the epoch itself, shifted to local
        // time.
        var startDate = new DateTime(1970, 1, 1);
        var offset = startDate.AddSeconds(DateEnd.ToUInt64());
        return offset.ToLocalTime();
      }
    }

  }
}
