/*
 * Reads rows of any table whose model has a long ID, either one by key or all of them, each call
 * on its own connection and with errors wrapped in SQLiteMessageException.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    class GenericLongModelEngine<T> : IGenericLongModelEngine<T> where T : ModelWithLong, new()
    {
        public T GetRecord(long ID)
        {

            try
            {
                T data;
                using (var con = DBConnect.GetConnection())
                {
                    // FirstOrDefault gives null when no row has this ID.
                    data = con.Table<T>()
                               .Where(r => r.ID == ID)
                               .FirstOrDefault();

                }
                return data;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public List<T> GetAllRecords()
        {
            try
            {
                List<T> records;
                using (var con = DBConnect.GetConnection())
                {
                    // Loads the whole table into memory; an empty table gives an empty list, not
                    // null.
                    records = con.Table<T>().ToList();
                }
                return records;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
    }
}
