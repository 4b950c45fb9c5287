using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess.Engines
{
    /// <summary>
    /// Repository for Rate rows: inserts, updates and deletes go through the injected generic
    /// engine, while lookups open their own connection from DBConnect and filter the Rate table
    /// directly.
    /// </summary>
    public class RateEngine : IRateEngine
    {
        /// <summary>
        /// Only InsertRecord checks this for null; every other delegating method calls it directly.
        /// </summary>
        IGenericEngine<Rate> rEngine;

        public RateEngine(IGenericEngine<Rate> engine)
        {
            rEngine = engine;
        }

        public void InsertRecord(Rate record)
        {
            // The new ID is the current maximum plus one, e.g. a highest id of 41 gives the record
            // ID 42; if the query returns no row, the record keeps the ID it came with.
            using (var conn = DBConnect.GetConnection())
            {
                string query = $"select max(id) id from rate";
                var maxrate = conn.Query<Rate>(query).FirstOrDefault();
                if(maxrate != null)
                {
                    record.ID = maxrate.ID + 1;
                }
            }

            // The ID above is set on the caller's object even when no engine is present and
            // nothing is inserted.
            if(rEngine != null)
            {
                rEngine.InsertRecord(record);
            }
        }

        public void InsertAllRecords(IEnumerable<Rate> rates)
        {
            rEngine.InsertAllRecords(rates);
        }

        public Rate FillRateID(Rate rate, long firmID)
        {
            using (var conn = DBConnect.GetConnection())
            {
                // A stored null Amount counts as a match for an Amount of 0, and rows with FirmID
                // 0 are accepted alongside the given firm's rows.
                var ratelist = conn.Table<Rate>().Where(r => (r.Amount == rate.Amount || (r.Amount == null && rate.Amount == 0)) && r.Letter == rate.Letter && r.TypeID == rate.TypeID && (r.FirmID == 0 || r.FirmID == firmID)).OrderByDescending(r => r.ArchiveDate).ToList();
                if(ratelist.Count == 0)
                {
                    // The fallback ignores Letter and drops the null-as-zero rule, matching on
                    // Amount, type and firm alone.
                    ratelist = conn.Table<Rate>().Where(r => r.Amount == rate.Amount && r.TypeID == rate.TypeID && (r.FirmID == 0 || r.FirmID == firmID)).OrderByDescending(r => r.ArchiveDate).ToList();
                }

                // An unarchived row is preferred; otherwise the first row in descending
                // ArchiveDate order is taken.
                Rate matchedRate = ratelist.FirstOrDefault(r => r.ArchiveDate == null);
                if(matchedRate == null)
                {
                    matchedRate = ratelist.FirstOrDefault();
                }

                if(matchedRate != null)
                {
                    rate.ID = matchedRate.ID;
                }
            }
            // The same instance is returned, with its ID unchanged when nothing matched.
            return rate;
        }

        public List<Rate> GetRateByType(RateType rateType, long firmID)
        {
            List<Rate> rates;
            using (var conn = DBConnect.GetConnection())
            {
                // Active rows of the type for this firm, plus active rows with FirmID 0.
                rates = conn.Table<Rate>().Where(r => r.TypeID == rateType && (r.FirmID == 0 || r.FirmID == firmID) && r.ArchiveDate == null).ToList();
            }

            return rates;
        }

        public List<Rate> GetAllRates(long FirmId = 0, bool witharchive = false)
        {
            List<Rate> rates;
            using (var conn = DBConnect.GetConnection())
            {
                if (witharchive)
                {
                    // Unlike GetRateByType, only the exact FirmId matches, so the default of 0
                    // returns just FirmID 0 rows.
                    rates = conn.Table<Rate>().Where(r => r.FirmID == FirmId).ToList();
                }
                else
                {
                    rates = conn.Table<Rate>().Where(r => r.FirmID == FirmId && r.ArchiveDate == null).ToList();
                }
            }

            return rates;
        }

        /// <summary>
        /// Delegates to the injected engine without the null check that InsertRecord performs.
        /// </summary>
        public void UpdateRecord(Rate record)
        {
            rEngine.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<Rate> records)
        {
            rEngine.UpdateAll(records);
        }

        public void DeleteRecord(Rate record)
        {
            rEngine.DeleteRecord(record);
        }

        public List<Rate> GetAllExcistedRates()
        {
            List<Rate> rates;
            using (var conn = DBConnect.GetConnection())
            {
                // Active rows of every firm, leaving out those with FirmID 0.
                rates = conn.Table<Rate>().Where(r => r.ArchiveDate == null && r.FirmID != 0).ToList();
            }

            return rates;
        }

        public List<Rate> GetAllExcistedRateBytType(RateType type)
        {
            List<Rate> rates;
            using (var conn = DBConnect.GetConnection())
            {
                rates = conn.Table<Rate>().Where(r => r.TypeID == type && r.ArchiveDate == null && r.FirmID != 0).ToList();
            }

            return rates;
        }
    }
}
