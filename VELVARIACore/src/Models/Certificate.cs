using System;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Сертификат ключа подписи пользователя; CertKey - идентификатор ключа субъекта
    /// </summary>
    public class Certificate : ModelWithGUID
    {
        public string UserID { get; set; }

        public string CertKey { get; set; }

        public string SerialNumber { get; set; }

        public string EDRPOU { get; set; }

        public string DRFO { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string GivenName { get; set; }

        public string Title { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Set by UserEngine.SetUserChiefCashier; null reads as a plain cashier.
        /// </summary>
        public bool? ChiefCashier { get; set; }
    }
}
