/*
 * Wraps one sold operation as a price line, reading goods data and amounts through the operation
 * on each access and linking to an optional shared discount line.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.API
{
    internal class PriceOperation : IMessageOperation
    {
        private Goods unit;
        private Operation operation;

        /// <summary>
        /// dop is null for goods without a discount; otherwise this line adds itself to the
        /// discount's list so the discount's Sum includes it.
        /// </summary>
        public PriceOperation(Operation operation, DiscountOperation dop)
        {
            this.operation = operation;
            this.unit = operation.CurGood;
            Discount = dop;
            if (Discount != null)
            {
                Discount.priceOperations.Add(this);
            }
        }

        public int Number { get; set; }
        public string VendorCode => unit.VendorCode;
        public string Barcode => unit.Barcode;
        public string GoodsName => unit.Name;
        /// <summary>
        /// Throws if the operation has no quantity, while a missing unit price or discount sum
        /// reads as zero.
        /// </summary>
        public decimal Quantity => operation.Quantity.Value;
        public decimal Price => operation.UnitPrice.GetValueOrDefault();
        public decimal Sum => operation.Sum;
        public decimal SumWithDiscount => operation.SumWithDiscount;
        public decimal DiscountSum => operation.DiscountSum.GetValueOrDefault();
        public List<Rate> Rates => unit.Rates;
        public DiscountOperation Discount { get; }
        public OperationType OperationType => OperationType.Price;
    }
}
