/*
 * Groups the data for a goods report: firm and point details, the reporting period, payment,
 * discount and return totals, the rates involved, the chosen Z-report filter and the per-rate
 * display sums. The empty constructor sets nothing, so Rates, DisplayRatesSum and SelectedZReport
 * start null.
 */
using VELVARIA.LANLAREL;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;


namespace VELVARIA.Core.Models
{
    public class ReportGoods
    {
        //ФИЗЛИЦО-ПРЕДПРИНИМАТЕЛЬ MainDatcs 
        public Int32 TypeID { get; set; }
        public Int64 FirmID { get; set; }
        public string Code { get; set; }

        //ПРРО PointSvc
        public string Name { get; set; }
        public string Address { get; set; }
        public bool ExciseEnabled { get; set; }
        public string PeriodRepordDescription { get; set; }
        public Guid ID { get; set; }

        public string IPNToDisplay { get; set; }
        //ДЕКЛАРАЦИЯ Renta
        public string FirmName { get; set; }
        public string IPN { get; set; }
        public string TIN { get; set; }
        public string EDRPOU { get; set; }
        public Decimal TotalSumPaymentGoods { get; set; }
        /// <summary>
        /// Unlike the other totals this one is nullable, so null and zero stay distinct.
        /// </summary>
        public Decimal? TotalSumDiscount { get; set; }
        public Decimal TotalSumToReturn { get; set; }
        public DateTime StartPeriod { get; set; }
        public DateTime EndPeriod { get; set; }
        public DateTime CreateDate { get; set; }
        public List<Rate> Rates { get; set; }

        public ZReportFilter SelectedZReport { get; set; }
        public List<RatesSumToDisplay> DisplayRatesSum { get; set; }

        public ReportGoods()
        {
        }
    }
}
