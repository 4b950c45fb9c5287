/*
 * Data access contract for links between business units and users: read all, list the unit IDs
 * allowed for a user, and insert, upsert, update or delete records.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IBusinessUnitUserEngine
    {
        List<BusinessUnitUser> GetAll();

        IEnumerable<long> GetAllowedBusinessUnitIDs(string userID);

        void InsertRecord(BusinessUnitUser record);

        void InsertAllRecords(IEnumerable<BusinessUnitUser> records);

        void UpsertRecord(BusinessUnitUser record);

        void DeleteRecord(BusinessUnitUser record);

        void UpdateRecord(BusinessUnitUser record);
    }
}
