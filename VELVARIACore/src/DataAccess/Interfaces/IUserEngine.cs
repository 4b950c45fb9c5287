/*
 * Declares read access to users by firm, business unit, ID, DRFO or name, setting the chief
 * cashier flag by subject key ID, and reading the current version.
 */
using VELVARIA.Core.Models;
using System.Collections.Generic;
using System;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IUserEngine
    {
        List<User> GetAllUsers();
        List<User> GetUsersByFirmId(long firmID);
        List<User> GetUsersByBusinessUnitID(long businessUnitID);
        User GetUsersByID(string id);
        /// <summary>
        /// Unlike GetUsersByID, this narrows the match by a subject key ID and an int certificate
        /// type.
        /// </summary>
        User GetUserByID(string UseriD, string subjectKeyId, int CertType);
        /// <summary>
        /// Returns the first user with the given DRFO.
        /// </summary>
        User GetUsersByDRFO(string drfo);
        List<User> GetUserByName(string name);
        void SetUserChiefCashier(string subjectKeyID, bool isChiefCashier);
        Version GetCurrentVersion();
    }
}
