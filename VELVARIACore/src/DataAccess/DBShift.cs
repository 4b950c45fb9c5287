/*
 * Holds one cashier shift as plain properties: nullable start and end times, operator and taxpayer
 * details, two register numbers, a test-mode flag and the subject key IDs recorded at opening and
 * closing.
 */
using System;

namespace VELVARIA.Core.DataAccess
{
  
    public class DBShift
    {
        public Guid DBId { get; set; } 
        public DateTime? DateBeg { get; set; }
        public DateTime? DateEnd { get; set; }
        public string UserID { get; set; }
        public string OperDRFO { get; set; }
        public string OperNAME { get; set; }
        public string TaxTin { get; set; }
        public string TaxName { get; set; }
        public string TaxFirmName { get; set; }
        public string TaxAddress { get; set; }
        public long RROFiscal { get; set; }
        public long RROLocal { get; set; }
        public string LANLARELNumber { get; set; }
        public bool TestMode { get; set; }
        public string OpenSubjectKeyID { get; set; }
        public string CloseSubjectKeyID { get; set; }
    }
}
