/*
 * Holds the per-rate totals of a receipt or report: the rate's ID, sum, turnover, discount and
 * removed taxes, each serialized under a lowercase JSON name. The constructors that take a Rate
 * give the entry a new GUID and copy the rate's ID into RateID, while keeping the Rate object only
 * in memory. TotalTurnover and OldSourceSum are derived from the stored amounts, and SourceSum
 * holds a caller-set value that is neither serialized nor stored.
 */
using Newtonsoft.Json;
using VELVARIA.LANLAREL;
using SQLite;
using System;

namespace VELVARIA.Core.Models
{
    public class ReceiptRate : ModelWithGUID
    {
        public ReceiptRate()
        {

        }

        /// <summary>
        /// rate must be non-null, because its ID is read here.
        /// </summary>
        public ReceiptRate(Rate rate)
        {
            ID = Guid.NewGuid();
            Rate = rate;
            RateID = rate.ID;
        }

        public ReceiptRate(Rate rate, LANLARELCheckDocumentSubType receiptType) 
            : this(rate)
        {
            ReceiptType = receiptType;
        }

        [JsonProperty("receiptid")]
        public Guid? ReceiptID { get; set; }

        [JsonProperty("reportid")]
        public Guid? ReportID { get; set; }

        [JsonProperty("receipttype")]
        public LANLARELCheckDocumentSubType? ReceiptType { get; set; }

        [JsonProperty("rateid")]
        public long RateID { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("turnover")]
        public decimal Turnover { get; set; }

        [JsonProperty("discountsum")]
        public decimal? DiscountSum { get; set; }

        [JsonProperty("removedtaxes")]
        public decimal? RemovedTaxes { get; set; }

        /// <summary>
        /// Not persisted, so after loading only RateID is restored and this stays null until code
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public Rate Rate { get; set; }

        [JsonIgnore]
        [Ignore]
        public decimal TotalTurnover
        {
            get
            {
                // Adds back the discount and removed taxes, treating missing ones as zero, so
                // turnover 100 with discount 5 and no removed taxes gives 105.
                return Turnover + DiscountSum.GetValueOrDefault() + RemovedTaxes.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Plain backing store for SourceSum, with no validation or derived logic.
        /// </summary>
        private decimal? sourceSum;

        [JsonIgnore]
        [Ignore]
        public decimal? SourceSum {
            get
            {
                return sourceSum;
            }
            set
            {
                sourceSum = value;
            }
        }

        [JsonIgnore]
        [Ignore]
        public decimal? OldSourceSum
        {
            get
            {
                // Turnover is returned only when the discount or the removed taxes are positive.
                // When both are null, zero or negative the result is null, because a comparison
                // against null is false.
                return (DiscountSum > 0 || RemovedTaxes > 0) ? Turnover : (decimal?)null;
            }
        }
    }
}
