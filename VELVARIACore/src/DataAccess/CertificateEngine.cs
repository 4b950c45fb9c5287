/*
 * Reads certificates straight from SQLite through short-lived DBConnect connections, and passes
 * inserts, updates and deletes to a generic engine resolved from ServiceLocator. Each read opens
 * and disposes its own connection per call, while writes go through that one shared engine.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;

using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    public class CertificateEngine : ICertificateEngine
    {

        private readonly IGenericEngine<Certificate> genefic;
        public CertificateEngine()
        {
            // The engine is resolved once, at construction, so the IGenericEngine<Certificate>
            // registration must exist before any CertificateEngine is created.
            genefic = ServiceLocator.Get<IGenericEngine<Certificate>>();
        }
        public List<Certificate> GetAllCertificates()
        {
            List<Certificate> records;
            using (var con = DBConnect.GetConnection())
            {
                records = con.Table<Certificate>()
                        .ToList();
            }

            return records;
        }

        public List<Certificate> GetAllLastActualCertificates()
        {
            List<Certificate> records = new List<Certificate>();
            using (var con = DBConnect.GetConnection())
            {
                try
                {
                    // Groups rows by CertKey and takes the latest EndDate and StartDate per key.
                    // The two MAX values are taken separately, so they may come from different
                    // rows, and SQLite fills the other columns from one row of the group.
                    records = con.Query<Certificate>("SELECT c.ID, c.UserID, c.CertKey, c.SerialNumber, c.EDRPOU, c.DRFO, c.Name, c.Surname, c.GivenName, c.Title, MAX(c.EndDate) as EndDate, MAX(c.StartDate) as StartDate\r\n                            FROM CERTIFICATE c\r\n                            GROUP BY  c.CertKey")?.ToList();
                }
                catch (Exception ex)
                {
                    // The error is logged, not thrown, so callers get the empty list set above.
                    Logger.LogException(ex);
                }
            }

            return records;
        }

        public List<Certificate> FindCertBySerialNumber(string certSerialNumber)
        {
            List<Certificate> records;
            using (var con = DBConnect.GetConnection())
            {
                // Keeps only certificates whose EndDate is not before the local time at the call;
                // several certificates may share one serial number, hence a list.
                records = con.Table<Certificate>()
                        .Where(g => g.SerialNumber == certSerialNumber && g.EndDate >= DateTime.Now)
                        .ToList();
            }

            return records;
        }


        public void DeleteRecord(Certificate record)
        {
            genefic.DeleteRecord(record);
        }
        public void InsertAllRecords(List<Certificate> records)
        {
            genefic.InsertAllRecords(records);
        }

        public void InsertRecord(Certificate record)
        {
            // Overwrites any ID the caller set, and the caller's object keeps the new key after
            // the call.
            record.ID = Guid.NewGuid();
            genefic.InsertRecord(record);
        }

        public void UpdateRecord(Certificate record)
        {
            genefic.UpdateRecord(record);
        }

    }
}
