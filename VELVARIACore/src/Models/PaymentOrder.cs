namespace VELVARIA.Core.Models
{
    // Метод расчета
    public enum PaymentOrder
    {
        /// <summary>
        /// Value 4 is unused; stored values must not be renumbered.
        /// </summary>
        Undefined = -1,
        //продажа - НЕ ИЗМЕНЯТЬ(уже хранится в базе)
        Sales = 0,
        //предоплата
        Prepayment = 1,
        //постоплата
        Afterpayment = 2,
        //электронными деньгами
        InternetPayment = 3,
        //доля предоплаты по частичной оплате
        PartPayPrepayment = 5,
        //доля по частичной оплате
        PartPayPartial = 6,
        //доля постоплаты по частичной оплате
        PartPayAfterpayment = 7,
    }
}
