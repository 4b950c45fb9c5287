namespace VELVARIA.Core.Models
{
    // cтатус документу (чека)
    public enum DocumentStatus
    {
        /// <summary>
        /// These values are stored as numbers, so existing members must keep their values.
        /// </summary>
        Preparing = 0,    // Подготовка
        Fiscalised = 1,   // Фискализирован
        Fiscalising = 2,  // Фискализируется
        Canceled = 3,     // Отменён
        Postponed = 4,    // Отложен
        OfflineErrorReceipt = 5 // Чек со статусом Время Вышло для выгрузки из ФС в офлайн режиме
    }
}
