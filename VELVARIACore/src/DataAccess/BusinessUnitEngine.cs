/*
 * Reads and writes BusinessUnit rows in the local SQLite database. Single-record reads by ID and
 * every insert, update and delete are handed to the two injected generic engines. Lookups by
 * receipt, user or firm and the full-table read each open their own connection from DBConnect and
 * dispose it when the query ends.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    public class BusinessUnitEngine : Interfaces.IBusinessUnitEngine
    {

        /// <summary>
        /// Serves reads of a single unit by its long ID, used by both GetBusinessUnit and
        /// GetRecord.
        /// </summary>
        private IGenericLongModelEngine<BusinessUnit> genericLongModelEngine;
        /// <summary>
        /// Carries out every insert, update and delete for this class.
        /// </summary>
        private IGenericEngine<BusinessUnit> genericCUD;



        public BusinessUnitEngine(IGenericLongModelEngine<BusinessUnit> _genericLongModelEngine, IGenericEngine<BusinessUnit> _genericCUD)
        {
            genericLongModelEngine = _genericLongModelEngine;
            genericCUD = _genericCUD;
        }


        public BusinessUnit GetBusinessUnit(long unitID)
        {
            return genericLongModelEngine.GetRecord(unitID);
        }

        public BusinessUnit GetBuisinesUnitByReceiptID(Guid receiptID)
        {
            BusinessUnit ret = null;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // Walks Receipt to Shift by ShiftID, Shift to Rro by RROID, then Rro to
                // BusinessUnit by BusinessUnitID, and keeps only the receipt with the given ID; a
                // missing link at any step gives null.
                ret = conn.Table<Receipt>().Join(
                        conn.Table<Shift>(),
                        r => r.ShiftID,
                        sh => sh.ID,
                        (r, sh) => new { r, sh })
                    .Join
                          (conn.Table<Rro>(),
                          a => a.sh.RROID,
                          rro => rro.ID,
                          (a, rro) => new { a, rro })
                    .Join(
                         conn.Table<BusinessUnit>(),
                         a => a.rro.BusinessUnitID,
                         bu => bu.ID,
                         (a, bu) => new { a, bu })
                    .Where(a => a.a.a.r.ID == receiptID)
                    .Select(a => a.bu)
                    .FirstOrDefault();

            }
            return ret;
        }

        public List<BusinessUnit> GetBusinessUnitsByUserID(string userID)
        {
            List<BusinessUnit> ret = null;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // Goes through the BusinessUnitUser link table, so a user with no links gets an
                // empty list, and a unit linked to the same user by two rows appears twice.
                ret = conn.Table<BusinessUnitUser>().Join(
                        conn.Table<BusinessUnit>(),
                        bu => bu.BusinessUnitID,
                        b => b.ID,
                        (bu, b) => new { bu, b }).Where(a => a.bu.UserID == userID).Select(a => a.b).ToList();

            }
            return ret;
        }

        public List<BusinessUnit> GetBusinessUnitsByFirmID(long firmID)
        {
            List<BusinessUnit> ret = null;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                 ret = conn.Table<BusinessUnit>().Where(b => b.FirmID == firmID).ToList();
            }
            return ret;
        }

        public List<BusinessUnit> GetAllRecords()
        {
            List<BusinessUnit> ret = null;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                ret = (from b in conn.Table<BusinessUnit>()
                       select b).ToList();

            }
            return ret;
        }

        public BusinessUnit GetRecord(long ID)
        {
            return genericLongModelEngine.GetRecord(ID);
        }

        public void UpdateRecord(BusinessUnit record)
        {
            genericCUD.UpdateRecord(record);
        }

        public void InsertRecord(BusinessUnit record)
        {
            // A record whose ID is 0 is not passed on, so nothing is stored for it.
            if (record.ID != 0)
            {
                genericCUD.InsertRecord(record);
            }
        }

        public void InsertAllRecords(List<BusinessUnit> records)
        {
            genericCUD.InsertAllRecords(records);
        }


        public void DeleteRecord(BusinessUnit record)
        {
            genericCUD.DeleteRecord(record);
        }
    }
}
