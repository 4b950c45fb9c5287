/*
 * Tests database setup and upgrade on a fresh test database from TestDb.Create. A new database
 * must come out at version 4 with its four unit types and reference lists, and running Setup again
 * must neither repeat the seed rows nor lose rows a user added. The updater must run only the
 * steps above the stored version, every table that matches a model class must have that model's
 * columns, and an unreadable file must be moved aside and replaced.
 */
using System;
using System.IO;
using System.Linq;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Convert;
using VELVARIA.Core.DataAccess.Engines;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.DataAccess.Setup;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using Xunit;

namespace VELVARIA.Tests
{
    /// <summary>
    /// The "db" collection runs these tests one after another with the other database tests, since
    /// DBConnect, ServiceLocator and UpdateUtils are used through static members.
    /// </summary>
    [Collection("db")]
    public class DBSetupTests
    {
        [Fact]
        public void SetupMakesTheNewestDatabaseOnceWithItsUnits()
        {
            TestDb.Create();

            // Version 4 is also the version the updater test below must reach when it starts from
            // 1.
            Assert.Equal(4, DBConvert.CallSQLScalar("SELECT DBVer FROM CRINFO"));
            var units = new UnitTypeEngine(null, null).GetAllRecords();
            Assert.Equal(new[] { "шт", "кг", "м", "л" }, units.Select(u => u.ShortName));
            Assert.Equal(new[] { 0, 3, 3, 3 }, units.Select(u => u.NumberOfDecimals));
            Assert.True(units[1].HasWeight);
            ServiceLocator.Initialize();
            // The reference lists are checked through their engines: one code from each list must
            // be loaded with its full name.
            Assert.Equal("Горілка з концентрацією спирту 45,4 об.% або менше, у посудинах місткістю 2 л або менше",
                ServiceLocator.Get<IUktzedEngine>().GetRecordCode("2208601100").Name);
            Assert.Equal("Послуги перукарень і салонів краси", ServiceLocator.Get<IDKPPTypeEngine>().GetDKPPTypeByNum("96.02").Name);

            // A user row is added before the second Setup. Its count of 1 afterwards shows that
            // Setup keeps existing data, while the CRINFO and UnitType counts show that the seed
            // rows are not inserted again.
            DBConvert.CallSQL("INSERT INTO Firm (ID, Name) VALUES (?, ?)", 7, "ФОП Приклад");
            DBSetup.Setup();

            Assert.Equal(1, DBConvert.CallSQLScalar("SELECT COUNT(*) FROM CRINFO"));
            Assert.Equal(4, DBConvert.CallSQLScalar("SELECT COUNT(*) FROM UnitType"));
            Assert.Equal(1, DBConvert.CallSQLScalar("SELECT COUNT(*) FROM Firm"));
        }

        [Fact]
        public void UpdaterRunsOnlyTheStepsNewerThanTheDatabaseAndReportsThem()
        {
            var dir = TestDb.Create();
            // The database is set back by hand to look like version 1: its version is set to 1,
            // its units are removed and a column is dropped, so the later steps have work to do.
            DBConvert.CallSQL("UPDATE CRINFO SET DBVer = 1");
            DBConvert.CallSQL("DELETE FROM UnitType");
            DBConvert.CallSQL("ALTER TABLE MailSettings DROP COLUMN EmailPasswordCrypted");
            DBConvert.CallSQL("INSERT INTO Firm (ID, Name) VALUES (?, ?)", 7, "ФОП Приклад");
            // steps starts at -1 so the check fails if ProgressInit is never raised. The handlers
            // are removed in finally because the events are static and would otherwise keep
            // counting in other tests.
            int steps = -1, changes = 0;
            Action<int, int, string> init = (max, current, text) => steps = max;
            Action change = () => changes++;
            UpdateUtils.ProgressInit += init;
            UpdateUtils.ProgressChange += change;
            try
            {
                UpdateUtils.RunScripts(Path.Combine(dir, "VELVARIA.db"));
            }
            finally
            {
                UpdateUtils.ProgressInit -= init;
                UpdateUtils.ProgressChange -= change;
            }

            // From version 1 to 4 there are three steps: ProgressInit reports that count as max,
            // and ProgressChange fires once per step.
            Assert.Equal(3, steps);
            Assert.Equal(3, changes);
            Assert.Equal(4, DBConvert.CallSQLScalar("SELECT DBVer FROM CRINFO"));
            // Four units with HasWeight set show that the step refilling the units ran, and the
            // Firm count shows that the user row survived.
            Assert.Equal(4, DBConvert.CallSQLScalar("SELECT COUNT(*) FROM UnitType WHERE HasWeight IS NOT NULL"));
            Assert.Equal(1, DBConvert.CallSQLScalar("SELECT COUNT(*) FROM Firm"));
        }

        [Fact]
        public void EveryTableHasTheColumnsOfItsModel()
        {
            TestDb.Create();
            using (var db = DBConnect.GetConnection())
            {
                var tables = db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
                foreach (var table in tables)
                {
                    // Table names are matched case-insensitively (the third GetType argument) to
                    // classes in VELVARIA.Core.Models; tables with no such class are skipped.
                    var model = typeof(Goods).Assembly.GetType("VELVARIA.Core.Models." + table, false, true);
                    if (model == null)
                        continue;
                    // Both sides are lower-cased because the model's column names and the stored
                    // names may differ in case.
                    var columns = db.GetTableInfo(table).Select(c => c.Name.ToLowerInvariant()).ToList();
                    foreach (var column in db.GetMapping(model).Columns)
                        Assert.True(columns.Contains(column.Name.ToLowerInvariant()), table + "." + column.Name + " is missing");
                }
            }
        }

        [Fact]
        public void DamagedDatabaseFileIsRenamedAndANewOneMade()
        {
            var dir = TestDb.Create();
            // ConnectionString is used here as the database file's path, so the file is
            // overwritten with plain text.
            File.WriteAllText(DBConnect.ConnectionString, "not a database, just some text in the file");

            DBSetup.Setup();

            // The damaged file is kept under a name that starts with the database file name and a
            // dot. Assert.Single requires exactly one such file, and its text must be unchanged.
            var renamed = Directory.GetFiles(dir).Where(f => Path.GetFileName(f).StartsWith("VELVARIA.db."));
            Assert.Equal("not a database, just some text in the file", File.ReadAllText(Assert.Single(renamed)));
            Assert.Equal(4, DBConvert.CallSQLScalar("SELECT DBVer FROM CRINFO"));
        }
    }
}
