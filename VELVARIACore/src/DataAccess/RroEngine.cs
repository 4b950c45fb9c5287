/*
 * Reads and writes Rro records and their RroUser links in a SQLite database. Table reads take a
 * connection from DBConnect in a using block, so it is disposed before the result is returned.
 * Record-level create, read, update and delete for Rro go to the injected generic engines, and new
 * links are inserted through rroUserEngine. The firm query joins Rro, BusinessUnit, offline
 * session info and the caller's links in memory. State and settings writes run parameterised SQL
 * on an async connection, block until it ends, and log failures instead of throwing.
 */
namespace VELVARIA.Core.DataAccess
{
    using VELVARIA.Core.DataAccess.Interfaces;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Responses;
    using VELVARIA.Core.Utils;
    using VELVARIA.LANLAREL;
    using SQLite;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class RroEngine :
            IRroEngine
    {
        /// <summary>
        /// Reads single Rro records by their long key.
        /// </summary>
        private IGenericLongModelEngine<Rro> genericRead;
        /// <summary>
        /// Handles insert, update and delete of Rro records.
        /// </summary>
        private IGenericEngine<Rro> genericCUD;
        /// <summary>
        /// Used only to insert new RroUser links.
        /// </summary>
        private IGenericEngine<RroUser> rroUserEngine;

        public RroEngine(IGenericLongModelEngine<Rro> _genericRead, IGenericEngine<Rro> _genericCUD, IGenericEngine<RroUser> rroUserEngine)
        {
            this.genericRead = _genericRead;
            this.genericCUD = _genericCUD;
            this.rroUserEngine = rroUserEngine;
        }

        /// <summary>
        /// Get all rro user links. It does not join the related objects
        /// </summary>
        public List<RroUser> GetAllRROUsers()
        {
            List<RroUser> result;

            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                result = conn.Table<RroUser>().ToList();
            }

            return result;
        }

        /// <summary>
        /// Get all ros. It does not join the related objects
        /// </summary>
        public List<Rro> GetAllRecords()
        {
            List<Rro> result;

            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                result = conn.Table<Rro>().ToList();
            }

            return result;
        }

        /// <summary>
        /// Basic version
        /// </summary>
        public List<Rro> GetRroByBusinessID(long ID)
        {
            List<Rro> result;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                result = conn.Table<Rro>().Where(rr => rr.BusinessUnitID == ID).ToList();
            }

            return result;
        }

        /// <summary>
        /// Get All rro related to user firm
        /// </summary>
        /// <param name="firmIDs">List of ids of the firms which dps can operate</param>
        public List<Rro> GetRroByFirm(IEnumerable<long> firmIDs, string UserID, bool withUsers, bool withState)
        {
            // An empty firm list returns an empty list without opening a connection.
            if (firmIDs.Count() == 0)
            {
                return new List<Rro>();
            }
            List<Rro> result;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // AsEnumerable makes every join below run in memory over the full tables.
                // BusinessUnit is an inner join, so an Rro whose BusinessUnitID matches no unit is
                // dropped. Offline info and links are left joins: an Rro with no offline row gets
                // null info, and one with two offline rows gives two entries. Links match on both
                // the Rro ID and the given UserID, so gp holds only that user's links. The firm
                // filter runs after all joins.
                result = conn.Table<Rro>().AsEnumerable().Join( // get all the data from rro and business unit tables
                     conn.Table<BusinessUnit>(),
                     rro => rro.BusinessUnitID,
                     bu => bu.ID,
                     (rro, bu) => new { rro, bu }
                    )
                    .GroupJoin( //join all the offline info
                     conn.Table<OFFLINE_SESSION_INFO>(),
                     a => a.rro.ID,
                     offlInf => offlInf.RROID,
                     (a, offl) => new { a, offl }
                    )
                    .SelectMany(
                        a => a.offl.DefaultIfEmpty(),
                        (a, subOfflInf) => new { a, subOfflInf }
                    )
                    .GroupJoin( //now the users
                     conn.Table<RroUser>(),
                     ua => new { rroId = ua.a.a.rro.ID, userId = UserID },
                     p => new { rroId = p.RroID, userId = p.UserID },
                     (ua, gp) => new { ua, gp }
                    )
                    .SelectMany(
                        ua => ua.gp.DefaultIfEmpty(),
                        (ua, subUser) => new { ua, subUser }
                    )
                    .Where(ua => firmIDs.Contains(ua.ua.ua.a.a.bu.FirmID)).Select(ua =>
                    {
                        //take the rro
                        Rro entry = new Rro(ua.ua.ua.a.a.rro)
                        {
                            BuName = ua.ua.ua.a.a.bu?.Name,
                            StateResponse = Store.TransformRRoState(new LANLAREL.DFSRROState(ua.ua.ua.subOfflInf))
                        };
                        //get the users
                        entry.AllowedUsers = withUsers ? ua.ua.gp?.ToList() : null;

                        // AllowedUsers holds the caller's links for this Rro when withUsers is
                        // true, an empty list if there are none, and null when withUsers is false.
                        return entry;
                    }).ToList();
            }
            return result;
        }

        public List<Rro> GetRroByFirm(long firmID)
        {
            // A firm ID of zero returns an empty list without querying.
            if (firmID == 0)
            {
                return new List<Rro>();
            }
            var safeFirmIDs = new List<long>();
            safeFirmIDs.Add(firmID);
            // Users are not loaded and state is, for the user that LANLARELApi reports as current.
            return GetRroByFirm(safeFirmIDs, LANLARELApi.CurrentUserID, false, true);
        }

        public void DeleteRroUserLink(string userID)
        {
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // Removes the user's links to every Rro, not to a single one.
                conn.Table<RroUser>().Delete(u => u.UserID == userID);
            }
        }

        public RroUser GetRroUserLink(long rroId, string userID)
        {
            // A null, empty or whitespace user ID returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(userID))
            {
                return null;
            }
            RroUser result;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // Gives the first matching link, or null if there is none.
                result = conn.Table<RroUser>().Where(ru => ru.RroID == rroId && ru.UserID == userID).FirstOrDefault();
            }
            return result;
        }

        public List<RroUser> GetAllRroUserLinks(string userID)
        {
            List<RroUser> result;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // Unlike GetRroUserLink, the user ID is not checked first, so a blank ID is
                // queried as it is.
                result = conn.Table<RroUser>().Where(ru => ru.UserID == userID).ToList();
            }
            return result;
        }

        public RroUser InsertOrGetRroUserLink(long rroId, string userID)
        {
            RroUser link;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                // An existing link is returned unchanged, so calling again for the same pair does
                // not add a second row.
                link = conn.Table<RroUser>().Where(ru => ru.RroID == rroId && ru.UserID == userID).FirstOrDefault();
                if (null == link)
                {
                    link = new RroUser()
                    {
                        ID = Guid.NewGuid(),
                        RroID = rroId,
                        UserID = userID
                    };
                    // The new link, with a fresh Guid, is written by rroUserEngine and returned to
                    // the caller.
                    this.rroUserEngine.InsertRecord(link);
                }
            }
            return link;
        }

        public void DeleteRecord(Rro record)
        {
            this.genericCUD.DeleteRecord(record);
        }

        public void InsertAllRecords(List<Rro> records)
        {
            this.genericCUD.InsertAllRecords(records);
        }

        public void InsertRecord(Rro record)
        {
            this.genericCUD.InsertRecord(record);
        }
        public void UpdateRecord(Rro record)
        {
            this.genericCUD.UpdateRecord(record);
        }

        public Rro GetRecord(long rroID)
        {
            return this.genericRead.GetRecord(rroID);
        }

        public void UpsertRecord(Rro record)
        {
            // An ID of zero marks a new record. Its ID is taken from FiscalNumber before the
            // insert, so FiscalNumber 4000123 gives ID 4000123. Any other ID is treated as an
            // update of an existing row.
            if (record.ID == 0)
            {
                record.ID = record.FiscalNumber;
                this.InsertRecord(record);
            }
            else
            {
                this.UpdateRecord(record);
            }
        }

        public List<RroUser> GetAllRroUserByRroId(long rroId)
        {
            List<RroUser> result;
            using (SQLiteConnection conn = DBConnect.GetConnection())
            {
                result = conn.Table<RroUser>().Where(ru => ru.RroID == rroId).ToList();
            }
            return result;
        }

        public void UpdateState(Rro cashRegister)
        {
            // Task.Run plus Wait makes the caller block until the update ends. Any exception is
            // logged inside the task, so the caller never sees a failure.
            var connection = DBConnect.GetConnectionAsync();
            Task.Run(async () =>
            {
                try
                {
                    // The ? placeholders bind in array order: state, document type, payment
                    // method, payment order, then the ID that selects the row.
                    const string sql = "UPDATE RRO SET CurrentState = ?, DocType = ?, PaymentMethod = ?, PaymentOrder = ? WHERE ID = ?";

                    await connection.ExecuteAsync(sql, new object[]
                    {
                            cashRegister.CurrentState, cashRegister.DocType, cashRegister.PaymentMethod, cashRegister.PaymentOrder, cashRegister.ID
                    });
                }

                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }).Wait();
        }

        public void UpdateSettings(long fiscalNumber, string settings)
        {
            // Works like UpdateState: it blocks the caller until the write ends and logs any
            // exception.
            var connection = DBConnect.GetConnectionAsync();
            Task.Run(async () =>
            {
                try
                {
                    // Parsing happens inside the try, so a settings string that fails to parse is
                    // logged and leaves the row unchanged.
                    var mode = SettingsValues.Parse(settings);
                    // The fiscal number is matched against the ID column. This fits UpsertRecord,
                    // which copies FiscalNumber into ID for new records.
                    const string sql = "UPDATE RRO SET Settings =?, Mode = ? WHERE ID =?";

                    await connection.ExecuteAsync(sql, new object[]
                    {
                            settings, mode.PaymentMode.ModeType, fiscalNumber
                    });
                }

                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }).Wait();
        }
    }
}
