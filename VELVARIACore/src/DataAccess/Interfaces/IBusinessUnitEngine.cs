/*
 * Data access contract for business units, adding lookups by user, firm, unit ID and receipt, plus
 * update, to the members inherited from IGenericLongModelEngine.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IBusinessUnitEngine : IGenericLongModelEngine<BusinessUnit>
    {
        List<BusinessUnit> GetBusinessUnitsByUserID(string userID);

        List<BusinessUnit> GetBusinessUnitsByFirmID(long firmID);

        BusinessUnit GetBusinessUnit(long businesUnitID);

        BusinessUnit GetBuisinesUnitByReceiptID(Guid receiptID);

        void UpdateRecord(BusinessUnit record);
    }
}
