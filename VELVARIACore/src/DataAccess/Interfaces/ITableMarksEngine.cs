using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    /// <summary>
    /// Marks attached to table records, grouped by the Tables enum.
    /// </summary>
    public interface ITableMarksEngine : IGenericEngine<TableMarks>
    {
        /// <summary>
        /// Удалить все записи определенной таблицы
        /// </summary>
        /// <param name="TableID"></param>
        /// <returns></returns>
        int DeleteTableMarksByTable(Tables TableID);
    }
}
