/*
 * Reads and writes BusinessUnitUser rows, which link a user ID to a business unit ID. Each query
 * opens its own connection from DBConnect and disposes it before returning. Writes go through a
 * generic engine fetched from ServiceLocator when the object is built. UpsertRecord and
 * InsertRecord together make sure a new link gets an ID and that a user–unit pair is not inserted
 * twice through this path.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class BusinessUnitUserEngine : IBusinessUnitUserEngine
    {
        private readonly IGenericEngine<BusinessUnitUser> generic;

        public BusinessUnitUserEngine()
        {
            // Resolved once here, so the generic engine must already be registered with
            // ServiceLocator when this engine is created.
            this.generic = ServiceLocator.Get<IGenericEngine<BusinessUnitUser>>();
        }

        /// <summary>
        /// Отримати все
        /// </summary>
        public List<BusinessUnitUser> GetAll()
        {
            List<BusinessUnitUser> returnedValue = null;
            using (var connection = DBConnect.GetConnection())
            {
                returnedValue = connection.Table<BusinessUnitUser>().ToList();
            }

            return returnedValue;
        }

        /// <summary>
        /// Вставка запису для мультизнакових сутностей, якщо його ще немає
        /// </summary>
        public void UpsertRecord(BusinessUnitUser record)
        {
            if (record == null)
                return;

            List<BusinessUnitUser> returnedValue = null;
            using (var connection = DBConnect.GetConnection())
            {
                // Matches on the user–unit pair, not on ID; an existing match is left as it is, so
                // this method never updates anything.
                returnedValue = connection.Table<BusinessUnitUser>().Where(bu=>bu.BusinessUnitID == record.BusinessUnitID && bu.UserID == record.UserID).ToList();
            }

            if(returnedValue == null || returnedValue.Count == 0)
            { 
                InsertRecord(record);
            }
        }

        /// <summary>
        /// Отримати список дозволених компаній-юзерів
        /// </summary>
        public IEnumerable<long> GetAllowedBusinessUnitIDs(string userID)
        {
            using (var connection = DBConnect.GetConnection())
            {
                // ToArray runs the query while the connection is still open, instead of leaving a
                // lazy query to be read after the using block disposes it.
                return connection.Table<BusinessUnitUser>().Where(b => b.UserID == userID).Select(b => b.BusinessUnitID).ToArray();
            }
        }

        public void UpdateRecord(BusinessUnitUser record)
        {
            generic.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<BusinessUnitUser> records)
        {
            generic.UpdateAll(records);
        }

        public void InsertRecord(BusinessUnitUser record)
        {
            // An ID set by the caller is kept; only an empty one is replaced with a new Guid.
            if (record.ID == Guid.Empty)
                record.ID = Guid.NewGuid();

            generic.InsertRecord(record);
        }

        public void InsertAllRecords(IEnumerable<BusinessUnitUser> records)
        {
            generic.InsertAllRecords(records);
        }

        public void DeleteRecord(BusinessUnitUser record)
        {
            generic.DeleteRecord(record);
        }

    }
}
