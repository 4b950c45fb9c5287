/*
 * Receipt line that links a receipt, a price and a discount by GUID, with its quantity and line
 * sum.
 */
using SQLite;
using System;

namespace VELVARIA.Core.Models
{
    public class ReceiptGoods : ModelWithGUID
    {
        public Guid ReceiptID { get; set; }

        public Guid PriceID { get; set; }

        public Guid DiscountID { get; set; }

        public int Quantity { get; set; }

        public decimal Sum { get; set; }
    }
}
