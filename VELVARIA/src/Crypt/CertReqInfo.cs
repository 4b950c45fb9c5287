/*
 * Serializable holder of identifying codes, a title and a request type for a certificate request.
 */
using System;
using System.Xml.Serialization;

namespace VELVARIA.Crypt
{
  [Serializable]
  public class CertReqInfo
  {
    public string Edrpou { get; set; }
    public string Drfo { get; set; }
    public string Title { get; set; }
    public CertReqTypes ReqType { get; set; }
  }
}
