/*
 * Serializable OCSP check result: status, optional revocation date, reason and error codes,
 * responding host details, and a flag disabling OCSP.
 */
using System;

namespace VELVARIA.Crypt
{
  [Serializable]
  public class OcspCertInfo
  {
    public OcspCertStatus Status { get; set; }
    public DateTime? RevokationDate { get; set; }
    public int CrlReason { get; set; }
    public string HostName { get; set; }
    public string HostUrl { get; set; }
    public bool DisableOCSP { get; set; }
    public int ErrorCode { get; set; }
  }
}
