using System;
using System.IO;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Setup;
using VELVARIA.Core.Utils;

namespace VELVARIA.Tests
{
    /// <summary>
    /// Shared test setup: a fresh database in a new temporary folder, made by the program's own
    /// DBSetup.Setup(). Tests using it belong to the "db" collection.
    /// </summary>
    public static class TestDb
    {
        /// <summary>
        /// Points Cfg.App.DataPath and DBConnect.ConnectionString at a new temporary folder, runs
        /// DBSetup.Setup() there and returns the folder.
        /// </summary>
        public static string Create()
        {
            var dir = Path.Combine(Path.GetTempPath(), "velvaria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Cfg.App.mPrm["dataPath"] = dir;
            DBConnect.ConnectionString = Path.Combine(dir, "VELVARIA.db");
            DBSetup.Setup();
            return dir;
        }
    }
}
