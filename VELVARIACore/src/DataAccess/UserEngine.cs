/*
 * Reads users and their certificates from the database, with per-record create, update and delete
 * delegated to a generic engine taken from the ServiceLocator. Queries link users to business
 * units and firms through BusinessUnitUser. GetUserByID can resolve the user through a certificate
 * key and replace the user's FIO with a name built from certificate fields. Several readers wrap
 * failures in SQLiteMessageException, while SetUserChiefCashier only logs them.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using static VELVARIA.Core.Utils.Cfg;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
namespace VELVARIA.Core.DataAccess
{
    public class UserEngine : IUserEngine
    {
        /// <summary>
        /// Ссылка на реализацию <see cref="generic"/>.
        /// </summary>
        private readonly IGenericEngine<User> generic;

        /// <summary>
        /// The generic engine is resolved once, here, so its registration must exist before a
        /// UserEngine is created.
        /// </summary>
        public UserEngine()
        {
            generic = ServiceLocator.Get<IGenericEngine<User>>();
        }
        /// <summary>
        /// Получить версию Crinfo
        /// </summary>
        /// <returns></returns>
        public Version GetCurrentVersion()
        {
            string sql = "select ProgramVer from CRINFO C";
            Version currentAppVer;

            using (var connection = DBConnect.GetConnection())
            {
                var cmd = new SQLiteCommand(connection) { CommandText = sql };
                // The scalar is the ProgramVer of the first row; a null or malformed value makes
                // the Version constructor throw.
                currentAppVer = new Version(cmd.ExecuteScalar<string>());
            }
            return currentAppVer;
        }

        /// <summary>
        /// Какие кассиры могут работать на определенный бизнес ююнит
        /// </summary>
        /// <param name="businessUnitID"></param>
        public List<User> GetUsersByBusinessUnitID(long businessUnitID)
        {
            try
            {
                List<User> users;
                using (var connection = DBConnect.GetConnection())
                {
                    // Joins link rows to users without de-duplicating, so a user linked to the
                    // same unit twice is returned twice.
                    users = connection.Table<BusinessUnitUser>()
                                      .Join(connection.Table<User>(),
                     bu => bu.UserID,
                     u => u.ID,
                     (bu, u) => new { bu, u })
                    .Where(a => a.bu.BusinessUnitID == businessUnitID)
                    .Select(a => a.u).ToList();
                }
                return users;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Получить сертификат по id пользователя
        /// </summary>
        /// <param name="userSubjectKeyId"></param>
        /// <returns></returns>
        public Certificate GetCertificateFromUserSubjectKeyId(string userSubjectKeyId)
        {
            using (var connection = DBConnect.GetConnection())
            {
                // Only unexpired certificates match (EndDate at or after the current local time),
                // and the first row wins if several do.
                string sql = "select * from Certificate  where CertKey=? AND EndDate>=?";
                return connection.Query<Certificate>(sql, userSubjectKeyId, DateTime.Now).FirstOrDefault();
            }
        }

        /// <summary>
        /// Получить список пользователей по определенной фирме
        /// </summary>
        /// <param name="firmID">фирма</param>
        public List<User> GetUsersByFirmId(long firmID)
        {
            using (var connection = DBConnect.GetConnection())
            {
                // DISTINCT stops a user linked to several business units of the same firm from
                // being returned once per link.
                var cmd = "SELECT DISTINCT U.* FROM USER U\r\n" +
                                "JOIN BUSINESSUNITUSER BUU on U.ID = BUU.UserID\r\n" +
                                "JOIN BUSINESSUNIT BU on BU.ID = BUU.BusinessUnitID\r\n" +
                                "JOIN FIRM F on BU.FirmID = F.ID\r\n" +
                                "WHERE F.ID =?";
                return connection.Query<User>(cmd, firmID).ToList();
            }
        }

        /// <summary>
        /// Получить список сертификатов по определенной фирме
        /// </summary>
        /// <param name="firmID">фирма</param>
        public List<CertificateEx> GetCertificateByFirmId(long firmID)
        {
            using (var connection = DBConnect.GetConnection())
            {
                // Each certificate row also carries its user's phone, email, FIO and comment;
                // DISTINCT drops repeats caused by several unit links.
                var cmd = "SELECT DISTINCT crt.*, u.PhoneNumber,u.Email,u.FIO, u.Comment FROM  Certificate crt \r\n" +
                                "JOIN USER U on U.ID = crt.UserID\r\n" +
                                "JOIN BUSINESSUNITUSER BUU on U.ID = BUU.UserID\r\n" +
                                "JOIN BUSINESSUNIT BU on BU.ID = BUU.BusinessUnitID\r\n" +
                                "JOIN FIRM F on BU.FirmID = F.ID\r\n" +
                                "WHERE F.ID =?";
                return connection.Query<CertificateEx>(cmd, firmID).ToList();
            }
        }

        /// <summary>
        /// Метод возвращает пользоватля по id
        /// </summary>
        /// <param name="id">id пользователя  </param>
        public User GetUsersByID(string id)
        {
            // No certificate key is passed, so the user is found by the trimmed id alone and FIO
            // is left as stored.
            return GetUserByID(id, null, 0);
        }

        /// <summary>
        /// Метод возвращает пользоватля по id и сертификату 
        /// </summary>
        /// <param name="UserId">id пользователя  </param>
        /// <param name="subjectKeyId">id сертификата</param>
        /// <returns></returns>
        public User GetUserByID(string UserId, string subjectKeyId, int certType)
        {
            try
            {
                string UserID = UserId?.Trim();
                List<User> users;
                Certificate cert = null;
                // When a key is given, the id argument is ignored and replaced by the
                // certificate's UserID; without an unexpired matching certificate, UserID becomes
                // null.
                if (!string.IsNullOrEmpty(subjectKeyId))
                {
                    cert = GetCertificateFromUserSubjectKeyId(subjectKeyId);
                    UserID = cert?.UserID;
                }

                User user;
                using (var connection = DBConnect.GetConnection())
                {
                    users = connection.Table<User>().Where(bu => bu.ID == UserID).ToList();
                }
                user = users.FirstOrDefault();

                // FIO is replaced only when both the user and the certificate were found and the
                // formed name is not empty; the change is made on the returned object and is not
                // saved.
                if (user != null && cert != null)
                {
                    var usernameStr = DataHelper.FormUserName(cert.Name, certType, cert.Surname, cert.GivenName, null, cert.EDRPOU, cert.SerialNumber, cert.Title);
                    if (!string.IsNullOrEmpty(usernameStr))
                        user.FIO = usernameStr;
                }

                return user;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Метод для получения пользователя по ДРФО
        /// </summary>
        /// <param name="DRFO"></param>
        /// <returns></returns>
        public User GetUsersByDRFO(string DRFO)
        {
            try
            {
                List<User> users;
                using (var connection = DBConnect.GetConnection())
                {
                    users = connection.Table<User>().Where(bu => bu.DRFO == DRFO).ToList();
                }

                // Several users may share a DRFO; only the first row read is returned.
                return users.FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public List<User> GetAllUsers()
        {
            try
            {
                List<User> users;
                using (var connection = DBConnect.GetConnection())
                {
                    users = connection.Table<User>()
                                      .Select(u => u).ToList();
                }
                return users;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
        public List<User> GetUserByName(string name)
        {
            try
            {
                List<User> users;
                using (var connection = DBConnect.GetConnection())
                {
                    // Matches users whose FIO or Comment contains the given text.
                    users = connection.Table<User>().Where(g => g.FIO.Contains(name) || g.Comment.Contains(name)).ToList();
                }
                return users;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public void SetUserChiefCashier(string subjectKeyID, bool isChiefCashier)
        {
            try
            {
                using (var connection = DBConnect.GetConnection())
                {
                    // Updates every certificate row with this key; failures are logged and not
                    // rethrown, so the caller gets no signal that the update did not happen.
                    connection.Execute("update CERTIFICATE set ChiefCashier = ? where CertKey = ?", isChiefCashier, subjectKeyID);
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        #region CUD

        /// <summary>
        /// Create, update and delete go unchanged to the generic engine resolved in the
        /// constructor.
        /// </summary>
        public void DeleteRecord(User record)
        {
            generic.DeleteRecord(record);
        }
        #endregion CUD

        #region CUD

        public void InsertAllRecords(IEnumerable<User> records)
        {
            generic.InsertAllRecords(records);
        }

        #endregion CUD

        #region CUD

        public void InsertRecord(User record)
        {
            generic.InsertRecord(record);
        }

        #endregion CUD

        #region CUD

        public void UpdateRecord(User record)
        {
            generic.UpdateRecord(record);
        }

        #endregion CUD

        #region CUD

        public void UpdateAll(IEnumerable<User> records)
        {
            generic.UpdateAll(records);
        }

        #endregion CUD
    }
}
