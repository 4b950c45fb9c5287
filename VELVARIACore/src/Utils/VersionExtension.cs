/*
 * Formats a Version as Major.Minor.Build with Build padded to two digits, so 1.2.3 becomes
 * "1.2.03".
 */
using System;

namespace VELVARIA.Core.Utils
{
    public static class VersionExtension
    {
        public static string ToVELVARIAFormat(this Version ver)
        {
            return String.Format("{0:D1}.{1:D1}.{2:D2}",ver.Major,ver.Minor,ver.Build);
        }
    }
}
