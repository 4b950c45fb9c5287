/*
 * Reads and writes Shift rows: custom queries open a short-lived connection from DBConnect, and
 * plain create, update, delete and lookup by Guid go to the injected generic engines. A shift
 * counts as open while DateEnd is null, and the queries find shifts by register (RROID), user,
 * fiscal number, moment in time or offline receipt id. GetOpenedShiftByUser can close stale shifts
 * itself through UpdateRecord and then searches again. UpdateShiftFirmAndBusinesUnitsPrm copies
 * firm and business-unit details into every open shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    public class ShiftEngine : IShiftEngine
    {
        /// <summary>
        /// Ссылка на реализацию <see cref="IGenericEngine{TDB}"/>.
        /// </summary>
        private IGenericEngine<Shift> cudEngine;

        /// <summary>
        /// Ссылка на реализацию <see cref="IGenericLookupWithGuidEngine{TDB}"/>.
        /// </summary>
        private IGenericLookupWithGuidEngine<Shift> lookupEngine;

        /// <summary>
        ///     Инициализирует новый экземпляр класса <see cref="ShiftEngine"/>.
        /// </summary>
        /// <param name="lookupEngine">Ссылка на реализацию <see cref="IGenericLookupWithGuidEngine{Shift}"/>.</param>
        /// <param name="cudEngine">Ссылка на реализацию <see cref="IGenericEngine{Shift}"/>.</param>
        public ShiftEngine(IGenericLookupWithGuidEngine<Shift> lookupEngine, IGenericEngine<Shift> cudEngine)
        {
            this.cudEngine = cudEngine;
            this.lookupEngine = lookupEngine;
        }

        /// <summary>
        /// Open shifts of the register are sorted by DateBeg ascending, so LastOrDefault returns
        /// the one started most recently, or null when none is open.
        /// </summary>
        public Shift GetOpenedShiftByRRO(long RroID)
        {
            using (var connection = DBConnect.GetConnection())
            {
                return connection.Table<Shift>().Where(sh => sh.DateEnd == null && sh.RROID == RroID)
                                     .OrderBy(x => x.DateBeg)?.LastOrDefault();
            }
        }

        /// <summary>
        /// Finds the latest DateBeg first and then keeps only shifts starting at or after it. For
        /// example, with starts at 09:00 and 18:00 the maximum is 18:00, so only the 18:00 shift is
        /// returned, whether it is open or closed.
        /// </summary>
        public Shift GetLastShiftByRRO(long RroID)
        {
            using (var connection = DBConnect.GetConnection())
            {
                var cmd = new SQLiteCommand(connection);
                cmd.CommandText = "select MAX(DateBeg) from Shift where rroid = @RroID ";
                cmd.SetParamValue("RroID", RroID);
                DateTime maxDateBeg = cmd.ExecuteScalar<DateTime>();

                return connection.Table<Shift>()
                                     .Where(sh =>
                                                sh.RROID ==
                                                RroID && sh.DateBeg >= maxDateBeg)
                                     .OrderByDescending(x => x.DateBeg)?.LastOrDefault();
            }
        }

        /// <summary>
        /// ToArray runs the query while the connection is still open; a deferred query returned
        /// past the using block would run on a disposed connection.
        /// </summary>
        public IEnumerable<Shift> GetOpenedShifts()
        {
            IEnumerable<Shift> shifts;
            using (var connection = DBConnect.GetConnection())
            {
                shifts = connection.Table<Shift>()
                                   .Where(sh => sh.DateEnd == null)
                                   .ToArray();
            }

            return shifts;
        }

        public void UpdateShiftFirmAndBusinesUnitsPrm()
        {
            // Blocks the caller until the update finishes. Each open shift gets the address and
            // name of its register's business unit and that unit's firm name; a subquery with no
            // matching row sets the column to NULL.
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"update shift 
                           set BusinessUnitAddress = (
				                          select bu.Address from RRO inner join BUSINESSUNIT bu on rro.BusinessUnitID=bu.id
			                              where RRO.id = shift.RROID),
	                           FirmName = (SELECT f.Name
                                          FROM RRO JOIN BUSINESSUNIT bu ON RRO.BusinessUnitID = bu.ID
				                          JOIN FIRM f ON bu.FirmID = f.ID
				                          WHERE RRO.ID = SHIFT.RROID),
	                           BusinessUnitName = (SELECT bu.Name
                                          FROM RRO 
				                          JOIN BUSINESSUNIT bu ON
				                          RRO.BusinessUnitID = bu.ID
                                          WHERE RRO.ID = SHIFT.RROID)
                           where shift.DateEnd is null");
            }).Wait();
        }

        /// <summary>
        /// The database filter keeps open shifts of the user. In memory, an empty subjectKeyID
        /// accepts any of them; otherwise it accepts a shift opened with that key or one with no
        /// recorded key. Shifts whose offline receipt check fails are closed and the search
        /// repeats. For example, with open shifts A (failed check) and B, the first pass closes A
        /// and the second returns B. The loop ends when no shift is found or the found shift passes
        /// the check.
        /// </summary>
        public Shift GetOpenedShiftByUser(string UserID, string subjectKeyID = null)
        {
            Shift shift = null;
            long isShiftClosed;
            using (var connection = DBConnect.GetConnection())
            {
                do
                {
                    isShiftClosed = 0;
                    shift = connection.Table<Shift>()
                                      .Where(sh => sh.DateEnd == null && sh.UserID == UserID)
                                      .ToList().Where(sh => string.IsNullOrEmpty(subjectKeyID) ||
                                                            sh.OpenSubjectKeyID == subjectKeyID ||
                                                            string.IsNullOrEmpty(sh.OpenSubjectKeyID)).FirstOrDefault();
                    if (shift != null)
                    {
                        // A LANLARELNumber containing a dot is treated as an offline fiscal number and
                        // checked against the receipt stored under that number.
                        if (shift.LANLARELNumber != null && shift.LANLARELNumber.Contains("."))
                        {
                            var rc = ServiceLocator.Get<IReceiptEngine>().GetReceiptsByFiscalNumber(shift.LANLARELNumber, shift.RROID);
                            if (rc != null)
                            {
                                if (rc.Status == DocumentStatus.OfflineErrorReceipt || rc.ShiftID != shift.ID)
                                {
                                    // Setting DateEnd to DateBeg gives the shift zero length and
                                    // takes it out of the DateEnd == null filter on the next pass.
                                    shift.DateEnd = shift.DateBeg;
                                    UpdateRecord(shift);
                                    isShiftClosed = 1;
                                    // In a do-while, continue jumps to the while test;
                                    // isShiftClosed is 1, so the query runs again.
                                    continue;
                                }
                            }
                        }
                        else
                        isShiftClosed = 0;
                    }
                    else
                    isShiftClosed = 0;
                } while (isShiftClosed != 0);
            }

            return shift;
        }

        /// <summary>
        /// Unlike GetOpenedShiftByUser, this applies no subject-key filter and no receipt check,
        /// and it also restricts the match to one register.
        /// </summary>
        public Shift GetOpenedShiftByUserEx(string UserID, long RroID)
        {
            Shift shift = null;
            using (var connection = DBConnect.GetConnection())
            {
                shift = connection.Table<Shift>()
                                  .Where(sh => sh.RROID == RroID && sh.DateEnd == null && sh.UserID == UserID)
                                  .FirstOrDefault();
            }
            return shift;
        }

        /// <summary>
        /// Ascending order on DateEnd puts NULLs first in SQLite, so an open shift with this fiscal
        /// number wins over closed ones; among closed shifts, the earliest ending wins.
        /// </summary>
        public Shift GetShiftByFiscalNum(long RroID, string fiscalNum)
        {
            Shift shift = null;

            using (var connection = DBConnect.GetConnection())
            {
                shift = connection.Table<Shift>()
                                  .Where(sh => sh.RROID == RroID && sh.LANLARELNumber == fiscalNum)
                                  .OrderBy(x => x.DateEnd)
                                  .FirstOrDefault();
            }
            return shift;
        }

        /// <summary>
        /// The argument is compared with RROID. Results are newest first, and MaxLimit is applied
        /// in memory after every row is loaded; null returns all rows and 0 returns an empty list.
        /// </summary>
        public List<Shift> GetShiftsByRRO(long fiscalNum, int? MaxLimit = null)
        {
            List<Shift> shiftList = null;
            using (var connection = DBConnect.GetConnection())
            {
                shiftList = connection.Table<Shift>()
                                      .Where(sh => sh.RROID == fiscalNum)
                                      .OrderByDescending(x => x.DateBeg)
                                      .ToList();
                if (MaxLimit != null)
                    shiftList = shiftList.Take(MaxLimit.Value).ToList();
            }
            return shiftList;
        }
        public Shift GetShiftByDistinctDate(long RroID, DateTime dtDistinct)
        {
            using (var connection = DBConnect.GetConnection())
            {
                // Truncates to whole seconds, so 10:15:30.700 becomes 10:15:30. The database
                // prefilter is widened to 10:15:29 to 10:15:31 so rows with fractional seconds
                // still pass.
                dtDistinct = dtDistinct.AddTicks(-dtDistinct.Ticks % TimeSpan.TicksPerSecond);
                var dtBeg = dtDistinct.AddSeconds(-1);
                var dtEnd = dtDistinct.AddSeconds(1);
                var shifts = connection.Table<Shift>()
                                  .Where(sh => sh.RROID == RroID
                                  && sh.DateBeg <= dtEnd
                                  && (sh.DateEnd == null 
                                  || sh.DateEnd >= dtBeg ))?.ToList();
                // The exact test compares truncated times: DateBeg must be at or before the
                // moment, and DateEnd at or after it unless the shift is open. A null DateBeg
                // fails the lifted comparison. Ordering by a nullable DateEnd puts open shifts
                // first, then the earliest ending.
                return shifts?.Where(x => x.DateBeg?.AddTicks(-x.DateBeg.Value.Ticks % TimeSpan.TicksPerSecond) <= dtDistinct &&
                     (x.DateEnd != null ? x.DateEnd?.AddTicks(-x.DateEnd.Value.Ticks % TimeSpan.TicksPerSecond) >= dtDistinct : true))
                          .OrderBy(x => x.DateEnd)
                          .FirstOrDefault();
            }
        }

        /// <summary>
        /// Pairs shifts with their receipts and returns the open shift whose OpenShift-type receipt
        /// carries the given offline id.
        /// </summary>
        public Shift GetOpenedShiftByOfflSID(long offlSID)
        {
            Shift shift = null;
            using (var connection = DBConnect.GetConnection())
            {
                shift = connection.Table<Shift>()
                    .Join(connection.Table<Receipt>(),
                        sh => sh.ID,
                        rc => rc.ShiftID,
                        (sh, rc) => new { sh, rc })
                    .Where(a => a.sh.DateEnd == null && a.rc.OflsID == offlSID &&
                                a.rc.DocType == LANLAREL.LANLARELCheckDocumentType.OpenShift)
                    .Select(a => a.sh)
                    .FirstOrDefault();
            }
            return shift;
        }

        #region CUD

        /// <summary>
        /// The create, update and delete methods pass records straight to cudEngine, and GetRecord
        /// passes to lookupEngine; GetOpenedShiftByUser relies on UpdateRecord to save the shifts
        /// it closes.
        /// </summary>
        public void DeleteRecord(Shift record)
        {
            this.cudEngine.DeleteRecord(record);
        }

        #endregion CUD

        #region Lookup

        public Shift GetRecord(Guid guid)
        {
            return this.lookupEngine.GetRecord(guid);
        }

        #endregion Lookup

        #region CUD

        public void InsertAllRecords(IEnumerable<Shift> records)
        {
            this.cudEngine.InsertAllRecords(records);
        }

        #endregion CUD

        #region CUD

        public void InsertRecord(Shift record)
        {
            this.cudEngine.InsertRecord(record);
        }

        #endregion CUD

        #region CUD

        public void UpdateRecord(Shift record)
        {
            GetRecord(record.ID);
            this.cudEngine.UpdateRecord(record);
        }

        #endregion CUD

        #region CUD

        public void UpdateAll(IEnumerable<Shift> records)
        {
            this.cudEngine.UpdateAll(records);
        }

        #endregion CUD
    }
}
