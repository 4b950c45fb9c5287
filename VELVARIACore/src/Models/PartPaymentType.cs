namespace VELVARIA.Core.Models
{
    public enum PartPaymentType
    {
        None = 0,
        /// <summary>
        /// Предоплата по частичной оплате
        /// </summary>
        PartPayPrepayment = 1,
        /// <summary>
        /// Постоплата по частичной оплате
        /// </summary>
        PartPayAfterpayment = 2,
        /// <summary>
        /// Документ частичной оплаты
        /// </summary>
        PartPayPartial = 3
    }
}
