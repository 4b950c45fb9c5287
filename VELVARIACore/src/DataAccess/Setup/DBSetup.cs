/*
 * Checks at startup that the database file can be read, and sets a damaged file aside. Setup runs
 * the database conversion, then probes three tables with a one-row query. If the probe fails for
 * any reason other than a lock, the file is renamed with a tick-count suffix and Setup starts
 * over.
 */
using VELVARIA.Core.DataAccess.Convert;
using VELVARIA.Core.Utils;
using System;
using System.IO;

namespace VELVARIA.Core.DataAccess.Setup
{
    public class DBSetup
    {
        public static void Setup()
        {
            DBConvert.ConvertDatabase(false);

            using (var cnn = DBConnect.GetConnection())
            {
                try
                {
                    var cmd = new SQLite.SQLiteCommand(cnn)
                    {
                        CommandText = "select c.ProgramVer from CRINFO c, TableMarks t, Firm f  LIMIT 1"
                    };
                    cmd.ExecuteScalar<String>();
                }
                catch (Exception ex)
                {
                    // Lock errors, matched by English or Cyrillic message text, are rethrown so
                    // that a busy database is not treated as a damaged one.
                    if (!(ex.Message.Contains("locked") || ex.Message.Contains("заблок")))
                    {
                        var name = DBConnect.ConnectionString + "." + DateTime.Now.Ticks;
                        Logger.LogError("База данних пошкоджена. Буде створена нова БД. Пошкоджена БД буде переіменована в " + name);
                        try
                        {
                            cnn.Close();
                            // Collecting garbage and waiting for finalizers lets unreleased
                            // handles on the file close before the move.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            File.Move(DBConnect.ConnectionString, name);
                        }
                        catch (Exception)
                        {
                            var m = "База данних пошкоджена. Не вдалося відновити базу. Файл бази данних зайнятий та не може бути переіменований";
                            Logger.LogError(m);
                            throw new Exception(m);
                        }
                        // The rerun converts again at the original path, where the renamed file no
                        // longer sits.
                        Setup();
                    }
                    else
                        throw;
                }
                cnn.Close();
            }
        }
    }
}
