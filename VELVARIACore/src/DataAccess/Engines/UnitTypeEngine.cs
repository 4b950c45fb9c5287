/*
 * Data access for unit types: queries run on their own connection and skip rows whose ArchiveDate
 * is set, lookup by long ID goes to the injected lookup engine, and every write goes unchanged to
 * the injected generic engine. Both engines come from the caller through the constructor rather
 * than a service locator.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class UnitTypeEngine : IUnitTypeEngine
    {
        private readonly IGenericEngine<UnitType> generic;
        private readonly IGenericLongModelEngine<UnitType> lookupEngine;

        public UnitTypeEngine(IGenericEngine<UnitType> generic, IGenericLongModelEngine<UnitType> lookupEngine)
        {
            this.generic = generic;
            this.lookupEngine = lookupEngine;
        }
        public void DeleteRecord(UnitType record)
        {
            this.generic.DeleteRecord(record);
        }

        public List<UnitType> GetAllRecords()
        {
            // Twelve listed Num codes get RecOrder 0 to 11 in listed order and any other unit gets
            // 12; ties sort by ShortName. A unit with Num '0301' comes second, after '2009', and
            // unlisted units follow alphabetically. RecOrder only drives the sort.
            List<UnitType> result;
            // order by important units first
            string order = @"SELECT *,
                                                CASE 
                                                WHEN Num  = '2009' THEN 0
                                                WHEN Num = '0301' THEN 1
                                                WHEN Num = '0123' THEN 2
                                                WHEN Num = '0101' THEN 3
                                                WHEN Num = '0138' THEN 4
                                                WHEN Num = '2075' THEN 5
                                                WHEN Num = '2052' THEN 6
                                                WHEN Num = '2010' THEN 7
                                                WHEN Num = '2012' THEN 8
                                                WHEN Num = '2112' THEN 9
                                                WHEN Num = '2123' THEN 10
                                                WHEN Num = '2060' THEN 11
                                                    ELSE 12 END RecOrder
                                                    FROM UNITTYPE WHERE ArchiveDate IS NULL
                                                                ORDER BY RecOrder, ShortName";
            using (var db = DBConnect.GetConnection())
            {
                result = db.Query<UnitType>(order);
            }
            return result;
        }

        /// <summary>
        /// Unlike the other reads, no ArchiveDate filter is applied here; what is returned is up to
        /// the lookup engine.
        /// </summary>
        public UnitType GetRecord(long ID)
        {
            return lookupEngine.GetRecord(ID);
        }

        public List<UnitType> GetUnitTypeByName(string name)
        {
            try
            {
                List<UnitType> unitTypes;
                using (var db = DBConnect.GetConnection())
                {
                    // Exact match on ShortName, returning every active unit with it, possibly
                    // none; failures are rethrown as SQLiteMessageException.
                    unitTypes = db.Table<UnitType>().Where(g => g.ShortName.Equals(name) && g.ArchiveDate == null).ToList();
                }
                return unitTypes;
            }
            catch (System.Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public UnitType GetUnitType(string code)
        {
            UnitType result;
            using (var db = DBConnect.GetConnection())
            {
                // First active unit whose Num equals code, or null; GetUnitTypeByNum returns all
                // such units instead.
                result = db.Table<UnitType>().FirstOrDefault(c => c.Num == code && c.ArchiveDate == null);
            }
            return result;
        }

        public Dictionary<string, UnitType[]> GetUnitsMap()
        {
            Dictionary<string, UnitType[]> result;
            using (var db = DBConnect.GetConnection())
            {
                // Only the Where runs as SQL; the block-lambda Select, the grouping and the
                // dictionary run in memory while the connection is open. Each entry holds just ID
                // and ShortName, and keys are lowercased, so "Kg" and "kg" share one array.
                result = db.Table<UnitType>().Where(ut => ut.ArchiveDate == null)
                   .Select(ut => {
                       return new UnitType { ID = ut.ID, ShortName = ut.ShortName };
                   })
                    .GroupBy(u => u.ShortName.ToLower())
                     .ToDictionary(g => g.Key, g => g.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Writes pass straight to the generic engine.
        /// </summary>
        public void InsertAllRecords(IEnumerable<UnitType> records)
        {
            this.generic.InsertAllRecords(records);
        }

        public void InsertRecord(UnitType record)
        {
            this.generic.InsertRecord(record);
        }

        public void UpdateAll(IEnumerable<UnitType> records)
        {
            this.generic.UpdateAll(records);
        }

        public void UpdateRecord(UnitType record)
        {
            this.generic.UpdateRecord(record);
        }

        public List<UnitType> GetUnitTypeByNum(string num)
        {
            List<UnitType> unitTypes;
            using (var db = DBConnect.GetConnection())
            {
                unitTypes = db.Table<UnitType>().Where(ut => ut.Num == num && ut.ArchiveDate == null).ToList();
            }
            return unitTypes;
        }
    }
}
