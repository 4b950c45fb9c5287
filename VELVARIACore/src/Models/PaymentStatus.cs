namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Тип законченного расчета
    /// </summary>
    public enum PaymentStatus
    {
        /// <summary> Неопределенный тип оплаты </summary>
        Undefined = 0,

        /// <summary> 
        /// Оплата наличными
        /// </summary>
        PayedWithCash = 1,

        /// <summary> 
        /// Оплата карточкой 
        /// </summary>
        PayedWithCard = 2,

        /// <summary> 
        /// Оплата смешанная - комбинация видов оплаты(наличные, безнал, кредит...)
        /// </summary>
        PayedCombined = 3,

        /// <summary> 
        /// Оплата наличными без сдачи
        /// </summary>
        PayedWithoutChange = 4,

        /// <summary> 
        /// Оплата предоплатой (квитки непогашенной предоплаты)
        /// </summary>
        PayedPrepayment = 5

    }
}
