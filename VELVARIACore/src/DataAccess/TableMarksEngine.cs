/*
 * Stores TableMarks rows. Per-record inserts, updates and deletes go unchanged to the injected
 * generic engine, while DeleteTableMarksByTable removes every mark of one table with a direct SQL
 * statement on its own connection.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess
{
    /// <summary>
    /// Менеджер для работы с метками таблицами.
    /// </summary>
    public class TableMarksEngine : ITableMarksEngine
    {
        /// <summary>
        /// Ссылка на реализацию <see cref="genericEngine"/>.
        /// </summary>
        private readonly IGenericEngine<TableMarks> genericEngine;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="TableMarksEngine"/>.
        /// </summary>
        /// <param name="genericEngine">Ссылка на реализацию <see cref="IGenericEngine{TDB}"/>.</param>
        public TableMarksEngine(IGenericEngine<TableMarks> genericEngine)
        {
            this.genericEngine = genericEngine;
        }

        /// <summary>
        /// Удаляет метки таблицы по таблице
        /// </summary>
        /// <param name="TableID"></param>
        /// <returns></returns>
        public int DeleteTableMarksByTable(Tables TableID)
        {
            // Any failure, including opening the connection, is rethrown as SQLiteMessageException
            // with the original as inner exception, so callers catch a single type.
            try
            {
                int sqlResult;
                using (var connection = DBConnect.GetConnection())
                {
                    // The enum's integer value is written into the SQL text. Execute returns the
                    // number of rows deleted, for example 0 when the table has no marks.
                    sqlResult = connection.Execute($"delete from TableMarks where TableId={(int)TableID}");
                }
                return sqlResult;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        #region CUD

        /// <summary>
        /// These pass-through methods do no exception wrapping, unlike DeleteTableMarksByTable, so
        /// errors from the generic engine reach the caller as thrown.
        /// </summary>
        public void DeleteRecord(TableMarks record)
        {
            this.genericEngine.DeleteRecord(record);
        }

        #endregion CUD

        #region CUD

        public void InsertAllRecords(IEnumerable<TableMarks> records)
        {
            this.genericEngine.InsertAllRecords(records);
        }

        #endregion CUD

        #region CUD

        public void InsertRecord(TableMarks record)
        {
            this.genericEngine.InsertRecord(record);
        }

        #endregion CUD

        #region CUD

        public void UpdateRecord(TableMarks record)
        {
            this.genericEngine.UpdateRecord(record);
        }

        #endregion

        #region CUD

        public void UpdateAll(IEnumerable<TableMarks> records)
        {
            this.genericEngine.UpdateAll(records);
        }

        #endregion
    }
}
