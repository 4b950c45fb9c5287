/*
 * Builds a sales receipt message from a Receipt in one constructor pass: a price line per sale,
 * merged discount lines, a single payment and a total. All lines are then collected in a fixed
 * order and numbered, and the typed lists are exposed beside the combined one.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.API
{
    internal class SalesReceiptMessage : Message
    {
        private List<IMessageOperation> operations;
        private List<PriceOperation> priceOperations;
        private List<PaymentOperation> paymentOperations;
        private List<DiscountOperation> discountOperations;
        private TotalOperation totalOperation;

        public SalesReceiptMessage(Receipt receipt)
        {
            operations = new List<IMessageOperation>();
            discountOperations = new List<DiscountOperation>();
            priceOperations = new List<PriceOperation>();

            this.FiscalNumberRRO = "4538765845";
            this.TaxNumber = "ПН 345612052809";

            this.PacketIdentifier = 238M;
            this.PacketVersion = 1.1M;

            this.FiscalNumber = "22";
            this.CashierNumber = "1";

            this.Type = ReceiptType.SalesReceipt;

            // Goods whose discounts compare equal share one DiscountOperation, and its rate
            // letters grow to cover every goods linked to it.
            foreach (var op in receipt.Sales)
            {
                var unit = op.CurGood;
                var discount = unit.Discount;
                DiscountOperation dop = null;
                if (discount != null)
                {
                    dop = new DiscountOperation(op);
                    if (!discountOperations.Contains(dop))
                    {
                        discountOperations.Add(dop);
                    }
                    else
                    {
                        // The new duplicate is dropped in favour of the stored instance, so the
                        // price line links to that instance. Except adds only letters not yet
                        // present: stored [A] and goods [A, B] add just B.
                        dop = discountOperations.Where(d => d.Equals(dop)).First();
                        dop.Rates.AddRange(unit.Rates.Select(r => r.Letter).Except(dop.Rates));
                    }                    
                }

                priceOperations.Add(new PriceOperation(op,dop));
            }

            // The single payment is the sum of the discounted line sums, e.g. lines of 100 and
            // 45.50 give 145.50. Its Type stays at the int default.
            var paymentOperation = new PaymentOperation();

            foreach (var priceOperation in priceOperations)
            {
                paymentOperation.Sum += priceOperation.SumWithDiscount;
            }

            paymentOperations = new List<PaymentOperation>() { paymentOperation };

            totalOperation = new TotalOperation(receipt);

            operations.AddRange(priceOperations);
            operations.AddRange(discountOperations);
            operations.AddRange(paymentOperations);
            operations.Add(totalOperation);

            // Numbers start at 1 in list order: with two prices and one discount, the prices get 1
            // and 2, the discount 3, the payment 4 and the total 5.
            int i = 1;
            foreach(var op in operations)
            {
                op.Number = i;
                i++;
            }
        }

        internal List<PriceOperation> PriceOperations => priceOperations;

        internal List<PaymentOperation> PaymentOperations => paymentOperations;

        internal List<DiscountOperation> DiscountOperations => discountOperations;

        internal TotalOperation TotalOperation => totalOperation;
        internal List<IMessageOperation> Operations => operations;
        public string FiscalNumber { get; set; }
        public string CashierNumber { get; set; }
    }
}
