/*
 * Builds a comma-separated run of count question marks; for example, 3 gives "?,?,?".
 */
using System.Linq;

namespace VELVARIA.Core.Utils
{
    public static class SQLHelper
    {
        public static string GetPlaceholders(int count)
        {
            return string.Join(",", Enumerable.Repeat('?', count));
        }

    }
}
