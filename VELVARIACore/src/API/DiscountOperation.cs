/*
 * Describes one discount line of a sales receipt message, taking its kind, application and amount
 * from the discount on the operation's goods. Each price line that uses this discount adds itself
 * to priceOperations, so Sum adds up the discount of every linked line. Value equality lets goods
 * with identical discounts share one line.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.API
{
    internal class DiscountOperation : IMessageOperation, IEquatable<DiscountOperation>
    {
        private Discount discount;
        private Goods unit;
        private Operation operation;
        
        /// <summary>
        /// Requires operation.CurGood.Discount to be non-null, because the discount-backed
        /// properties read it. Rates starts as that goods' rate letters.
        /// </summary>
        public DiscountOperation(Operation operation)
        {
            this.operation = operation;
            this.unit = operation.CurGood;
            discount = unit.Discount;
            this.Rates.AddRange(unit.Rates.Select(r=>r.Letter));
        }

        public int Number { get; set; }
        public List<string> Rates { get; set; } = new List<string>();
        public List<PriceOperation> priceOperations { get; } = new List<PriceOperation>();
        public DiscountApplication ApplicationType => discount.ApplicationType;
        public DiscountType Type => discount.Type;
        public decimal Amount => discount.Amount;
        /// <summary>
        /// Summed over the price lines that share this discount.
        /// </summary>
        public decimal Sum => priceOperations.Sum(p => p.DiscountSum);
        public string PrivilegeNumber { get; set; }
        public OperationType OperationType => OperationType.Discount;

        /// <summary>
        /// Matches on application type, kind and amount only, so List.Contains treats two goods
        /// with the same discount as one entry.
        /// </summary>
        public bool Equals(DiscountOperation other)
        {
            if (other == null)
            {
                return false;
            }

            return this.ApplicationType == other.ApplicationType && this.Type == other.Type && this.Amount == other.Amount;
        }
    }
}
