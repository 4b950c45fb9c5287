namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Типы оплат (наличные, карта, предоплата или кредит)
    /// </summary>
    public enum PaymentType
    {
        /// <summary>
        /// Оплата НАЛИЧНЫМИ
        /// </summary>
        Cash = 0,

        /// <summary>
        /// Безналичный расчет (картой в терминале)
        /// </summary>
        Card = 1,

        /// <summary>
        /// Предоплата
        /// </summary>
        PrePayment = 2,

        /// <summary>
        /// Постоплата (Кредит)
        /// </summary>
        Credit = 3,

        /// <summary>
        /// Постоплата
        /// </summary>
        AfterPayment = 201
    }
}
