/*
 * Declares named parameter storage kept either per user or per business unit. Single-value getters
 * return the value through an out string, and every single-value call reports success as a bool.
 * Grouped parameters are read by location and firm, optionally per user, saved in bulk and deleted
 * by location and firm.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IUserParamsEngine
    {
        bool GetUserParam(string UserId, string prmName, out string prmVal);
        bool SetUserParam(string userId, string prmName, string prmVal);
        bool GetUserParamByBusinessUnitId(int businessUnitId, string prmName, out string prmVal);
        bool SetUserParamByBusinessUnitId(int businessUnitId, string prmName, string prmVal);
        bool ClearParamByBusinessUnitId(int businessUnitId, string prmName);

        List<UserParam> GetParams(string location, string userID, long firmID);
        List<UserParam> GetParams(string location, long firmID);

        void SaveParams(IEnumerable<UserParam> userParams);
        void DeleteParam(string location, long firmID);
    }
}
