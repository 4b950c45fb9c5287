namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Статус записи справочника (Price.Status, Goods.Status); stored as its number.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Обычная запись
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Отправлено в архив
        /// </summary>
        Archived = 1,

        /// <summary>
        /// Товар, добавленный из поиска без цены
        /// </summary>
        Temp = 3
    }
}
