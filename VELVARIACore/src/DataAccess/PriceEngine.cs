/*
 * Reads, deletes and archives the prices of a goods item, limiting reads to the business units a
 * user may see. Single-record and bulk writes go to the injected generic engines. The goods-level
 * methods open their own connection through DBConnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.DataAccess.Interfaces;

namespace VELVARIA.Core.DataAccess
{
    public class PriceEngine : IPriceEngine
    {
        private readonly IGenericEngine<Price> genericEngine;
        private readonly IGenericLookupWithGuidEngine<Price> lookupEngine;
        private readonly IBusinessUnitUserEngine businessUnitUserEngine;

        public PriceEngine(IGenericEngine<Price> genericEngine, IGenericLookupWithGuidEngine<Price> lookupEngine, IBusinessUnitUserEngine businessUnitUserEngine)
        {
            this.genericEngine = genericEngine;
            this.lookupEngine = lookupEngine;
            this.businessUnitUserEngine = businessUnitUserEngine;
        }

        /// <summary>
        /// Returns the goods item's prices that the user can see: those in business unit 0, which
        /// count as shared, plus those in units returned by GetAllowedBusinessUnitIDs. With noHist
        /// set, only open prices with no EndDate are kept.
        /// </summary>
        public List<Price> GetPriceByGoods(Guid goodID, string userID, bool noHist)
        {
            try
            {
                IEnumerable<long> allowedBusinessUnits = businessUnitUserEngine.GetAllowedBusinessUnitIDs(userID);
                List<Price> prices;
                using (var dbConnection = DBConnect.GetConnection())
                {
                    var query = dbConnection.Table<Price>().Where(p => p.GoodsID == goodID && (p.BusinessUnitID == 0 || allowedBusinessUnits.Contains(p.BusinessUnitID)));
                    if (noHist)
                        query = query.Where(p => p.EndDate == null);
                    prices = query.ToList();
                }

                return prices;
            }
            catch (Exception e)
            {
                // Any failure, including one from the business unit lookup, surfaces as
                // SQLiteMessageException with the original exception as its inner exception.
                throw new SQLiteMessageException(e.Message, e);
            }
        }


        public int DeletePriceByGoods(Guid goodID)
        {
            try
            {
                int result;
                using (var dbConnection = DBConnect.GetConnection())
                {
                    // Removes every price of the goods item, current and archived alike, and
                    // returns the number of rows deleted.
                    result = dbConnection.Execute("delete from Price where goodsId=?", goodID);
                }

                return result;
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message, e);
            }
        }
        public void SendToArchive(Guid goodsID, DateTime archiveDate)
        {
            using (var dbConnection = DBConnect.GetConnection())
            {
                // Closes every price of the goods item, overwriting EndDate even on prices already
                // ended. Unlike the methods above, errors here are not wrapped in
                // SQLiteMessageException.
                dbConnection.Execute("UPDATE PRICE SET EndDate = ?, Status = ? WHERE GoodsID = ?", archiveDate, Status.Archived, goodsID);
            }
        }

        /// <summary>
        /// Single-record lookup comes from the lookup engine, while the writes below go through the
        /// generic engine.
        /// </summary>
        public Price GetRecord(Guid priceID)
        {
            return lookupEngine.GetRecord(priceID);
        }

        public void DeleteRecord(Price record)
        {
            genericEngine.DeleteRecord(record);
        }

        public void InsertAllRecords(IEnumerable<Price> records)
        {
            genericEngine.InsertAllRecords(records);
        }

        public void InsertRecord(Price record)
        {
            genericEngine.InsertRecord(record);
        }

        public void UpdateRecord(Price record)
        {
            genericEngine.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<Price> records)
        {
            genericEngine.UpdateAll(records);
        }
    }
}
