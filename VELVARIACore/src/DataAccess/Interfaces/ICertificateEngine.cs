using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    /// <summary>
    /// Storage of certificates; some summaries below call them permissions.
    /// </summary>
    public interface ICertificateEngine
    {
        /// <summary>
        /// Получить все сертификаты
        /// </summary>
        /// <returns></returns>
        List<Certificate> GetAllCertificates();

        /// <summary>
        /// Отобрать все сертификаты с введенным номером
        /// </summary>
        /// <param name="certSerialNumber"></param>
        /// <returns></returns>
        List<Certificate> FindCertBySerialNumber(string certSerialNumber);

        /// <summary>
        /// Получить все сертификаты, которые действуют
        /// </summary>
        /// <returns></returns>
        List<Certificate> GetAllLastActualCertificates();

        /// <summary>
        /// Удалить разрешение
        /// </summary>
        /// <param name="record"></param>
        void DeleteRecord(Certificate record);

        /// <summary>
        /// Добавить массив разрешений
        /// </summary>
        /// <param name="records"></param>
        void InsertAllRecords(List<Certificate> records);

        /// <summary>
        /// Добавить разрешение
        /// </summary>
        /// <param name="record"></param>
        void InsertRecord(Certificate record);

        /// <summary>
        /// Обновить разрешение
        /// </summary>
        /// <param name="record"></param>
        void UpdateRecord(Certificate record);
    }
}
