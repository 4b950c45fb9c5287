/*
 * Reads and writes named parameter rows in the UserParam table, keyed by user ID, by business unit
 * ID, or by location with firm ID. Every method runs its database work inside Task.Run and blocks
 * on Wait, so callers get synchronous results. Any exception not caught inside the task reaches
 * the caller as an AggregateException. Parameter names are trimmed and upper-cased before each
 * lookup or write, so a stored name is only found if it is upper-case. The set methods look for an
 * existing row first and then issue either an UPDATE or an INSERT.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.DataAccess.Interfaces;

namespace VELVARIA.Core.DataAccess
{
    public class UserParamsEngine : IUserParamsEngine
    {
        public bool GetUserParam(string UserId, string prmName, out string prmVal)
        {
            bool ret = false;
            prmVal = string.Empty;
            // Out parameters cannot be used inside a lambda, so the value is gathered in this
            // local and copied to prmVal after Wait returns.
            string _prmVal = prmVal;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                // A null prmName throws here inside the task; after trimming and upper-casing, "
                // color " and "COLOR" find the same row.
                prmName = prmName.Trim().ToUpper();

                // If several rows match, only the first is read; if none match, the method returns
                // false and prmVal stays empty.
                UserParam userParam = await conn.Table<UserParam>().Where(prm => prm.UserID == UserId && prm.ParamName == prmName).FirstOrDefaultAsync();

                if (userParam != null)
                {
                    _prmVal = userParam.Val;
                    ret = true;
                }

            }).Wait();

            prmVal = _prmVal;
            return ret;
        }

        public bool SetUserParam(string userId, string prmName, string prmVal)
        {
            bool ret = false;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                prmName = prmName.Trim().ToUpper();
                prmVal = prmVal.Trim();

                // This lookup is outside the try block, so a failing query is not logged here and
                // reaches the caller through Wait.
                List<UserParam> prms = await conn.Table<UserParam>().Where(prm => prm.UserID == userId && prm.ParamName == prmName).ToListAsync();
                try
                {
                    if (prms != null && prms.Count > 0)
                    {
                        // Coalesce maps a stored null UserID to '0', and a null userId is passed
                        // as "0", so a null user updates the rows whose UserID is null.
                        await conn.ExecuteAsync("update UserParam set VAL = ? where Coalesce(UserID,'0') = ? AND ParamName = ?", prmVal, userId == null ? "0" : userId, prmName);
                    }
                    else
                    {
                        await conn.ExecuteAsync("insert into UserParam(UserID,ParamName,VAL) VALUES(?,?,?)", userId, prmName, prmVal);
                    }

                    // True means the statement ran, not that a row was changed.
                    ret = true;

                }
                catch (Exception e)
                {
                    // Errors from the update or insert are logged and the method returns false.
                    Logger.LogException(e);
                }
            }).Wait();

            return ret;
        }

        public bool GetUserParamByBusinessUnitId(int businessUnitId, string prmName, out string prmVal)
        {
            bool ret = false;
            prmVal = string.Empty;
            string _prmVal = prmVal;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                prmName = prmName.Trim().ToUpper();

                UserParam userParam = await conn.Table<UserParam>().Where(prm => prm.BusinessUnitId == businessUnitId && prm.ParamName == prmName).FirstOrDefaultAsync();

                if (userParam != null)
                {
                    _prmVal = userParam.Val;
                    ret = true;
                }

            }).Wait();

            prmVal = _prmVal;
            return ret;
        }

        public bool SetUserParamByBusinessUnitId(int businessUnitId, string prmName, string prmVal)
        {
            bool ret = false;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                prmName = prmName.Trim().ToUpper();
                prmVal = prmVal.Trim();

                // Follows the same lookup, then update-or-insert, flow as SetUserParam but keyed
                // by BusinessUnitID; the insert names no UserID column.
                List<UserParam> prms = await conn.Table<UserParam>().Where(prm => prm.BusinessUnitId == businessUnitId && prm.ParamName == prmName).ToListAsync();
                try
                {
                    if (prms != null && prms.Count > 0)
                    {
                        await conn.ExecuteAsync("update UserParam set VAL = ? where BusinessUnitID = ? AND ParamName = ?", prmVal, businessUnitId, prmName);
                    }
                    else
                    {
                        await conn.ExecuteAsync("insert into UserParam(BusinessUnitID,ParamName,VAL) VALUES(?,?,?)", businessUnitId, prmName, prmVal);
                    }

                    ret = true;

                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }).Wait();

            return ret;
        }

        public bool ClearParamByBusinessUnitId(int businessUnitId, string prmName)
        {
            bool ret = false;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                prmName = prmName.Trim().ToUpper();

                try
                {
                    await conn.ExecuteAsync("DELETE FROM USERPARAM WHERE BusinessUnitID = ? AND ParamName = ?", businessUnitId, prmName);
                    // Returns true even when no row was deleted.
                    ret = true;

                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }).Wait();

            return ret;
        }

        public List<UserParam> GetParams(string location, string userID, long firmID)
        {
            // Callers may pass location in any case, but a null location throws before the query
            // runs.
            location = location.ToUpper();

            List<UserParam> userParams = new List<UserParam>();

            Task.Run(async () =>
            {
                // FirmID 0 acts as a shared firm here, so its rows are returned together with the
                // rows for the given firm.
                userParams = await DBConnect.GetConnectionAsync().Table<UserParam>().Where(up => up.Location == location && up.UserID == userID && (up.FirmID == 0 || up.FirmID == firmID)).ToListAsync();
            }).Wait();

            return userParams;
        }

        public List<UserParam> GetParams(string location, long firmID)
        {
            location = location.ToUpper();

            List<UserParam> userParams = new List<UserParam>();

            Task.Run(async () =>
            {
                // Returns only rows that have no user and exactly this firm; unlike the other
                // overload, firm 0 rows are not added.
                userParams = await DBConnect.GetConnectionAsync().Table<UserParam>().Where(up => up.Location == location && up.UserID == null && up.FirmID == firmID).ToListAsync();
            }).Wait();

            return userParams;
        }

        public void SaveParams(IEnumerable<UserParam> userParams)
        {
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                // Each parameter is updated first and inserted only when the update reports zero
                // rows changed; an exception ends the loop, and rows saved before it stay saved.
                foreach (var param in userParams)
                    if (await conn.UpdateAsync(param) == 0)
                        await conn.InsertAsync(param);
            }).Wait();
        }

        public void DeleteParam(string location, long firmID)
        {
            location = location.ToUpper();

            Task.Run(async () =>
            {
                // Removes the rows for this firm and location for every UserID.
                await DBConnect.GetConnectionAsync().Table<UserParam>().DeleteAsync(up => up.FirmID == firmID && up.Location == location);
            }).Wait();
        }
    }
}
