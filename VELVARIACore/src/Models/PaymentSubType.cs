namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Подтип способа оплаты
    /// </summary>
    public enum PaymentSubType
    {
        /// <summary>
        /// Нет подтипа
        /// </summary>
        None,
        /// <summary>
        /// Подарочные сертификаты и карты
        /// </summary>
        Certificate,
        /// <summary>
        /// Наличными
        /// </summary>
        Cash,
        /// <summary>
        /// Картой
        /// </summary>
        Card,
    }
}
