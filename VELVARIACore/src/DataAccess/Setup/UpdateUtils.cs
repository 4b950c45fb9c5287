/*
 * Runs the database conversion against a given connection string and relays progress through two
 * static events. The null-conditional invokes make reporting a no-op when nobody subscribes.
 */
using VELVARIA.Core.DataAccess.Convert;
using System;

namespace VELVARIA.Core.DataAccess.Setup
{
    public class UpdateUtils
    {
        public static event Action<int, int, string> ProgressInit;
        public static event Action ProgressChange;

        public static void RunScripts(string connectionString)
        {
            DBConnect.ConnectionString = connectionString;
            DBConvert.ConvertDatabase(true);
        }

        public static void PerformProgressInit(int maxValue, int currentValue, string text)
        {
            ProgressInit?.Invoke(maxValue, currentValue, text);
        }

        public static void PerformProgressChange()
        {
            ProgressChange?.Invoke();
        }
    }
}
