/*
 * Data access for UKTZED records: reads open their own connection and return only rows with
 * ArchiveDate NULL, while inserts, updates and deletes pass unchanged to the generic engine.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class UktzedEngine : IUktzedEngine
    {
        private readonly IGenericEngine<UKTZED> generic;

        public UktzedEngine()
        {
            // Resolved once at construction, so the generic engine must be registered with
            // ServiceLocator before this engine is created.
            this.generic = ServiceLocator.Get<IGenericEngine<UKTZED>>();
        }

        public List<UKTZED> GetAllRecords()
        {
            List<UKTZED> result;
            using (var db = DBConnect.GetConnection())
            {
                result = db.Table<UKTZED>().Where(u => u.ArchiveDate == null).ToList();
            }
            return result;
        }

        public UKTZED GetRecordCode(string code)
        {
            try
            {
                UKTZED uktzed;
                using (var db = DBConnect.GetConnection())
                {
                    // Returns null when no active record has exactly this code; any failure is
                    // rethrown as SQLiteMessageException with the same message, whereas
                    // GetAllRecords lets exceptions pass unwrapped.
                    uktzed = db.Table<UKTZED>().Where(ukt => ukt.Code == code && ukt.ArchiveDate == null).FirstOrDefault();
                }
                return uktzed;
            }
            catch (System.Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public void DeleteRecord(UKTZED record)
        {
            this.generic.DeleteRecord(record);
        }

        public void InsertAllRecords(IEnumerable<UKTZED> records)
        {
            this.generic.InsertAllRecords(records);
        }

        public void InsertRecord(UKTZED record)
        {
            this.generic.InsertRecord(record);
        }

        public void UpdateRecord(UKTZED record)
        {
            this.generic.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<UKTZED> records)
        {
            this.generic.UpdateAll(records);
        }
    }
}
