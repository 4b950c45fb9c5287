/*
 * Declares kernel32 imports: reading INI values, loading a DLL, and finding an exported function
 * in it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VELVARIA.Helpers
{
    public static class WinApi
    {
        /// <summary>
        /// Copies up to size characters into retVal, falling back to def when the key is absent,
        /// and returns the count copied.
        /// </summary>
        [DllImport(@"kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Takes the handle from LoadLibrary. Without a CharSet, procname is marshalled as ANSI,
        /// the only form GetProcAddress accepts.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procname);

    }
}
