/*
 * One payment line of a sales receipt; its display name depends only on whether Type equals the
 * cash payment type.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.Core.API
{
    internal class PaymentOperation : IMessageOperation
    {
        public int Number { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// Any Type other than the cash value, including unknown ones, gets the second name.
        /// </summary>
        public string Name => Type == (int)PaymentType.Cash ? "ГОТІВКА" : "КАРТА";
        public decimal Sum { get; set; }
        public decimal? Remainder { get; set; }
        public string TransactionID { get; set; }
        public string PaymentSystemName { get; set; }
        public OperationType OperationType => OperationType.Payment;
    }
}
