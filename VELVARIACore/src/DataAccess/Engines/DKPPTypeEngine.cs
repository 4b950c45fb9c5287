/*
 * Manages the DKPPType lookup table, covering schema setup, reads and writes. TableExists asks
 * sqlite_master whether the table is there, and CreatingTable builds it and adds a DKPPTypeID
 * reference column to GOODS. Most reads run their own query on a DBConnect connection. GetRecord
 * goes through the injected lookup engine, and inserts, updates and deletes are passed to the
 * generic engine unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class DKPPTypeEngine : IDKPPTypeEngine
    {
        private readonly IGenericEngine<DKPPType> generic;
        private readonly IGenericLongModelEngine<DKPPType> lookupEngine;

        public DKPPTypeEngine(IGenericEngine<DKPPType> generic, IGenericLongModelEngine<DKPPType> lookupEngine)
        {
            this.generic = generic;
            this.lookupEngine = lookupEngine;
        }

        public void DeleteRecord(DKPPType record)
        {
            generic.DeleteRecord(record);
        }

        public List<DKPPType> GetAllRecords()
        {
            List<DKPPType> returnedValue = null;

            using (var connection = DBConnect.GetConnection())
            {
                returnedValue = connection.Table<DKPPType>().Where(dkpp => dkpp.ArchiveDate == null).ToList();
            }

            return returnedValue;
        }

        /// <summary>
        /// Defaults to checking DKPPTYPE; a null name returns false without touching the database.
        /// </summary>
        public bool TableExists(string name = "DKPPTYPE")
        {
            if (name == null)
                return false;

            using (var connection = DBConnect.GetConnection())
            {
                var c = new SQLiteCommand(connection);

                c.CommandText = "SELECT name FROM sqlite_master " +
                                " WHERE type = 'table' AND name = ?;";
                // The name is bound as a parameter rather than joined into the SQL text.
                c.Bind(name);

                var names = c.ExecuteQueryScalars<string>();

                foreach (string tableName in names)
                {
                    // Equals is case-sensitive, so a table name that differs only in casing counts
                    // as absent.
                    if (name.Equals(tableName))
                        return true;
                }
            }
            return false;
            }
        

        /// <summary>
        /// Neither statement checks for an earlier run: CREATE TABLE fails if DKPPTYPE exists and
        /// ALTER TABLE fails if GOODS already has the column. The two run outside a transaction, so
        /// if the second fails, the new table stays in place.
        /// </summary>
        public bool CreatingTable()
        {
            try
            {
                using (var conn = (SQLiteConnection)DBConnect.GetConnection())
                {
                    SQLiteCommand cmd = new SQLiteCommand(conn)
                    {
                        CommandText =
                            "CREATE TABLE \"DKPPTYPE\" /*Таблиця довідник ДКПП для послуг*/\r\n(\r\n    \"ID\"    INTEGER,\r\n    \"NUM\"   TEXT,\r\n    \"NAME\"  TEXT,\r\n    PRIMARY KEY( \"ID\" )\r\n); "
                    };
                    cmd.ExecuteNonQuery();

                    cmd = new SQLiteCommand(conn)
                    {
                        CommandText = "ALTER TABLE GOODS ADD COLUMN DKPPTypeID INTEGER REFERENCES DKPPTYPE(ID);"
                    };
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // The error is logged and rethrown, so true is returned only when both statements
                // succeed.
                throw;
            }
            return true;
        }

        public DKPPType GetRecord(long ID)
        {
            return lookupEngine.GetRecord(ID);
        }

        /// <summary>
        /// Отримати ДКПП за номером
        /// </summary>
        public DKPPType GetDKPPTypeByNum(string num)
        {
            try
            {
                DKPPType dkpp;

                using (var connection = DBConnect.GetConnection())
                {
                    // Archived rows are skipped; when several active rows share a number, the
                    // first one the query returns is used.
                    dkpp = connection.Table<DKPPType>().Where(g => g.Num.Equals(num) && g.ArchiveDate == null).FirstOrDefault();
                }

                return dkpp;
            }
            catch (Exception ex)
            {

                // Any failure, including opening the connection, surfaces as
                // SQLiteMessageException with the original kept as the inner exception.
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Отримати ДКПП за Назвиною
        /// </summary>
        public List<DKPPType> GetDKPPTypeByName(string name)
        {
            try
            {
                List<DKPPType> dkpp;

                using (var connection = DBConnect.GetConnection())
                {
                    // Substring match on Name; unlike the lookup by number, archived rows are
                    // included.
                    dkpp = connection.Table<DKPPType>().Where(g => g.Name.Contains(name)).ToList();
                }

                return dkpp;
            }
            catch (Exception ex)
            {

                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public DKPPType GetDKPPType(long? dkppTypeID)
        {
            // Null and zero both mean no type and return null without opening a connection.
            if (!dkppTypeID.HasValue || dkppTypeID.Value == 0)
            {
                return null;
            }

            DKPPType returnedValue = null;

            using (var connection = DBConnect.GetConnection())
            {
                // Archived rows are not filtered out here.
                returnedValue = connection.Table<DKPPType>().Where(u => u.ID == dkppTypeID).FirstOrDefault();
            }

            return returnedValue;
        }

        
        public void InsertAllRecords(IEnumerable<DKPPType> records)
        {
            generic.InsertAllRecords(records);
        }

        public void InsertRecord(DKPPType record)
        {
            generic.InsertRecord(record);
        }

        public void UpdateRecord(DKPPType record)
        {
            generic.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<DKPPType> records)
        {
            generic.UpdateAll(records);
        }
    }
}
