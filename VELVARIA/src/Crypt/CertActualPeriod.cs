/*
 * Holds a date range with a validity flag; both dates start at DateTime.MinValue and the flag is
 * set separately.
 */
using System;

namespace VELVARIA.Crypt
{
  [Serializable]
  public class CertActualPeriod
  {
    public CertActualPeriod()
    {
      DateFrom = DateTime.MinValue;
      DateTo = DateTime.MinValue;
    }

    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public bool IsPeriodValid { get; set; }

  }
}
