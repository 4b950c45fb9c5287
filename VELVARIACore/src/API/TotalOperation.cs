/*
 * Total line of a receipt message; its rates and sums are read from the receipt each time they are
 * accessed, so they follow later changes to that receipt.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.API
{
    internal class TotalOperation : IMessageOperation
    {
        private Receipt receipt;

        public TotalOperation(Receipt receipt)
        {
            this.receipt = receipt;
        }

        public IEnumerable<ReceiptRate> Rates => receipt.RateSummaries;
        public decimal Sum => receipt.Sum;
        public decimal? DiscountSum => receipt.DiscountSum;
        public int Number { get; set; }
        public OperationType OperationType => OperationType.Total;
    }
}
