using VELVARIA.Core.DataAccess.Setup;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VELVARIA.Core.DataAccess.Convert
{
    /// <summary>
    /// Creates and upgrades the database at DBConnect.ConnectionString. Each step is read from the
    /// embedded resources VELVARIA.Core.DataAccess.Convert.Sql.NN-Name.sql: NN is the version the
    /// step brings the database to, files ending in _data.sql hold its data statements. The version
    /// reached is kept in CRINFO.DBVer.
    /// </summary>
    public static class DBConvert
    {
        private const string SqlPrefix = "VELVARIA.Core.DataAccess.Convert.Sql.";

        /// <summary>
        /// True once a conversion has finished in this process.
        /// </summary>
        public static bool IsInited { get; private set; }

        /// <summary>
        /// Runs every step newer than the database's version, oldest first, each in its own
        /// transaction. Run by the updater (fromUpdater), it reports progress through UpdateUtils
        /// and throws when the database can't be read; at the program's start an unreadable
        /// database is only logged, and DBSetup's check replaces it.
        /// </summary>
        public static void ConvertDatabase(bool fromUpdater)
        {
            int current;
            try
            {
                current = GetDBVersion();
            }
            catch (Exception ex) when (!fromUpdater)
            {
                Logger.LogException("ConvertDatabase", ex);
                return;
            }
            var steps = ReadItems().Where(i => i.Ver > current).ToList();
            steps.Sort();
            if (fromUpdater)
                UpdateUtils.PerformProgressInit(steps.Count, 0, "Оновлення бази даних");

            foreach (var step in steps)
            {
                Logger.LogInfo("Оновлення бази даних до версії " + step.Ver);
                DataUploads.PreScriptLoads(step.Ver);
                using (var db = DBConnect.GetConnection())
                {
                    db.RunInTransaction(() =>
                    {
                        foreach (var sql in step.Scripts.Concat(step.Datas))
                            db.Execute(sql);
                        // Recorded with the step's own statements, so a step is never run twice.
                        db.Execute("UPDATE CRINFO SET DBVer = ?, ProgramVer = ?", step.Ver, ProgramVersion());
                    });
                    db.Close();
                }
                PostScriptLoads(step.Ver);
                if (fromUpdater)
                    UpdateUtils.PerformProgressChange();
            }
            IsInited = true;
        }

        /// <summary>
        /// Data that the steps' SQL can't carry, loaded after the step's scripts.
        /// </summary>
        private static void PostScriptLoads(int ver)
        {
            if (ver == 1)
            {
                DataUploads.MakeVendorCodeLower();
                DataUploads.ConvertGroupsFirmID();
            }
            if (ver == 2)
            {
                DataUploads.UploadWeightsToUnits();
                DataUploads.UploadNumberOfDecimalsToUnits();
            }
        }

        /// <summary>
        /// The version recorded in CRINFO; 0 for a database without it.
        /// </summary>
        private static int GetDBVersion()
        {
            if (CallSQLScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'CRINFO'") == 0)
                return 0;
            return CallSQLScalar("SELECT IFNULL(MAX(DBVer), 0) FROM CRINFO");
        }

        private static string ProgramVersion()
        {
            return typeof(DBConvert).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// The steps held in the embedded SQL resources, one item per version.
        /// </summary>
        private static List<DBConvertItem> ReadItems()
        {
            var items = new Dictionary<int, DBConvertItem>();
            var names = typeof(DBConvert).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(SqlPrefix) && n.EndsWith(".sql"))
                .OrderBy(n => n, StringComparer.Ordinal);
            foreach (var name in names)
            {
                var file = name.Substring(SqlPrefix.Length);
                var ver = int.Parse(file.Substring(0, file.IndexOf('-')));
                if (!items.TryGetValue(ver, out var item))
                    items[ver] = item = new DBConvertItem(ver);
                var statements = SplitStatements(ReadResources(name));
                if (file.EndsWith("_data.sql"))
                    item.Datas.AddRange(statements);
                else
                    item.Scripts.AddRange(statements);
            }
            return items.Values.ToList();
        }

        /// <summary>
        /// A script holds statements each ending with ';' at the end of a line; lines starting with
        /// -- are comments.
        /// </summary>
        private static IEnumerable<string> SplitStatements(string script)
        {
            var lines = script.Split('\n').Where(l => !l.TrimStart().StartsWith("--"));
            return Regex.Split(string.Join("\n", lines), @";[ \t\r]*$", RegexOptions.Multiline)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
        }

        public static void CallSQL(string sql, params object[] args)
        {
            using (var db = DBConnect.GetConnection())
            {
                db.Execute(sql, args);
                db.Close();
            }
        }

        public static int CallSQLScalar(string sql, params object[] args)
        {
            using (var db = DBConnect.GetConnection())
            {
                var result = db.ExecuteScalar<int>(sql, args);
                db.Close();
                return result;
            }
        }

        /// <summary>
        /// The text of an embedded resource of the core, by its full manifest name.
        /// </summary>
        public static string ReadResources(string name)
        {
            using (var stream = typeof(DBConvert).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    throw new FileNotFoundException("Ресурс не знайдено: " + name);
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The non-empty lines of an embedded CSV resource (no header line).
        /// </summary>
        public static List<string> ReadCSV(string name)
        {
            return ReadResources(name).Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
        }
    }
}
