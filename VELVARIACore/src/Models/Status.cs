namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Статус записи справочника (Price.Status, Goods.Status); stored as its number.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Отправлено в архив
        /// </summary>
        Archived = 1
    }
}
