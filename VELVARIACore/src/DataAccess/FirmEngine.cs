/*
 * Reads firms and their mail settings from SQLite, and forwards firm record writes to generic
 * engines that are either injected or built by the parameterless constructor. Mail settings keep
 * their password encrypted: SaveMailSettings fills EmailPasswordCrypted from EmailPassword, and
 * both read paths pass the row through WithPassword to fill EmailPassword back with the same key
 * and IV. UpdateFirmId is static and works on its own connection.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;


using System;

using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    public class FirmEngine : IFirmEngine
    {
        IGenericLongModelEngine<Firm> genericLongModelEngine;
        IGenericEngine<Firm> genericCUD;
        // AESHelper's key and IV (Base64) for the mail password kept in MailSettings.
        private static readonly System.Security.SecureString mailKey = TextUtil.ConvertToSecureString("ztLiThkiWAuJe8hsulAxqTohjP1jn+rDHSPdvYf1qVA=");
        private static readonly System.Security.SecureString mailIV = TextUtil.ConvertToSecureString("FLDfjDak0SCPbgQk6wd8xg==");
        /// <summary>
        /// Takes the engines from the caller; the parameterless constructor below builds the
        /// concrete GenericEngine and GenericLongModelEngine instead.
        /// </summary>
        public FirmEngine(IGenericLongModelEngine<Firm> _genericLongModelEngine, IGenericEngine<Firm> _genericCUD)
        {
            genericLongModelEngine = _genericLongModelEngine;
            genericCUD = _genericCUD;

        }

        public FirmEngine()
        {
            genericCUD = new GenericEngine<Firm>();
            genericLongModelEngine = new GenericLongModelEngine<Firm>();
        }

        public List<Firm> GetAllFirms()
        {
            List<Firm> records;
            using (var con = DBConnect.GetConnection())
            {
                records = con.Table<Firm>().Select(b => b).ToList();
            }

            return records;
        }

        public List<Firm> GetFirmListByUserID(string UserID)
        {

            List<Firm> records = new List<Firm>();

            using SQLiteConnection con = DBConnect.GetConnection();
            // The using declaration keeps the connection open until the method returns, after the
            // query has run. The joins walk Firm to BusinessUnit to RRO to RROUser, and DISTINCT
            // lists a firm once even when the user is linked to several of its RROs; the ? is
            // bound to UserID.
            string sql = @"SELECT DISTINCT F.* FROM FIRM F
                            JOIN BusinessUnit BU on F.ID = BU.FirmID
                            JOIN RRO R on BU.ID = R.BusinessUnitID
                            JOIN RROUser RU on RU.RROID = R.ID
                            WHERE RU.UserID =?";
            return con.Query<Firm>(sql, UserID).ToList();
        }

        public Firm GetFirmByRroID(long rroID)
        {
            Firm firm = null;
            try
            {
                // Returns null both when no RRO has the given ID and when the query fails, since
                // the exception is only logged.
                using (var con = DBConnect.GetConnection())
                    firm = con.Query<Firm>(@"SELECT DISTINCT F.* FROM FIRM F
                            JOIN BusinessUnit BU on F.ID = BU.FirmID
                            JOIN RRO R on BU.ID = R.BusinessUnitID
                            WHERE r.ID=? ", rroID).FirstOrDefault();

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return firm;

        }

        public MailSettings GetMailSettings(long firmId)
        {
            using (var con = DBConnect.GetConnection())
            {
                // With no row for the firm, a new MailSettings with SSLEnabled set is returned in
                // place of null, so callers always get an object.
                return WithPassword(con.Table<MailSettings>()
                    .Where(ms => ms.FirmID == firmId)
                    .DefaultIfEmpty(new MailSettings()
                    { SSLEnabled = true})
                    .First());
            }
        }

        public MailSettings GetMailSettingsByReceiptID(Guid receiptID)
        {
            using (var con = DBConnect.GetConnection())
            {
                // Follows receipt to shift, shift to RRO, RRO to business unit, and business unit
                // to the firm's mail settings; pl.a.a.a.r is the receipt inside the nested
                // anonymous pairs. Unlike GetMailSettings, this gives null when nothing matches.
                return WithPassword(con.Table<Receipt>()
                    .Join(
                        con.Table<Shift>(),
                        r => r.ShiftID,
                        sh => sh.ID,
                        (r, sh) => new
                        {
                            r,
                            sh
                        })
                    .Join(
                        con.Table<Rro>(),
                        a => a.sh.RROID,
                        rro => rro.ID,
                        (a, rro) => new
                        {
                            a,
                            rro
                        })
                    .Join(
                        con.Table<BusinessUnit>(),
                        a => a.rro.BusinessUnitID,
                        bu => bu.ID,
                        (a, bu) => new
                        {
                            a,
                            bu
                        })
                    .Join(
                        con.Table<MailSettings>(),
                        a => a.bu.FirmID,
                        ms => ms.FirmID,
                        (a, ms) => new
                        {
                            a,
                            ms
                        })
                    .Where(pl => pl.a.a.a.r.ID == receiptID)
                    .Select(pl => pl.ms)
                    .FirstOrDefault());
            }
        }

        /// <summary>
        /// Gives settings read from the table their password, decrypted from EmailPasswordCrypted.
        /// </summary>
        private static MailSettings WithPassword(MailSettings mailSettings)
        {
            // A null object, or one with no stored ciphertext, passes through unchanged, and
            // EmailPassword stays as it was.
            if (mailSettings?.EmailPasswordCrypted != null)
                mailSettings.EmailPassword = AESHelper.Decrypt(mailSettings.EmailPasswordCrypted, mailKey, mailIV);
            return mailSettings;
        }

        public void SaveMailSettings(MailSettings mailSettings)
        {
            // Encrypts before saving, so the stored row carries the ciphertext that WithPassword
            // later decrypts with the same key and IV.
            mailSettings.EmailPasswordCrypted = AESHelper.Crypt(mailSettings.EmailPassword, mailKey, mailIV);
            using (var con = DBConnect.GetConnection())
            {
                // Guid.Empty marks a row not yet saved: it gets a fresh ID, set on the caller's
                // object, and is inserted. Any other ID is updated in place.
                if (mailSettings.ID == Guid.Empty)
                {
                    mailSettings.ID = Guid.NewGuid();
                    con.Insert(mailSettings);
                }
                else
                {
                    con.Update(mailSettings);
                }
            }
        }

        public static void UpdateFirmId(long oldID, long newId)
        {
            using (var con = DBConnect.GetConnection())
            {
                var command = new SQLite.SQLiteCommand(con);
                // Both values are longs formatted into the SQL text. Only the Firm row's ID
                // changes here; FirmID values in other tables that point at oldID stay as they
                // are, and a missing oldID simply changes zero rows.
                command.CommandText = string.Format("Update Firm set ID={0} where ID = {1}", newId, oldID);
                command.ExecuteNonQuery();

            }
        }

        public Firm GetRecord(long firmID)
        {
            // The default GenericLongModelEngine gives null when no firm has this ID.
            return genericLongModelEngine.GetRecord(firmID);
        }

        public void UpdateRecord(Firm record)
        {
            genericCUD.UpdateRecord(record);
        }

        public void InsertRecord(Firm record)
        {
            genericCUD.InsertRecord(record);
        }

        public void InsertAllRecords(List<Firm> records)
        {
            genericCUD.InsertAllRecords(records);
        }

        public void DeleteRecord(Firm record)
        {
            genericCUD.DeleteRecord(record);
        }
    }
}
