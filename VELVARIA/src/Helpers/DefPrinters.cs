/*
 * Exposes Win32 SetDefaultPrinter from winspool.drv. It returns false on failure, and SetLastError
 * lets Marshal.GetLastWin32Error report the cause.
 */
using System.Runtime.InteropServices;

namespace VELVARIA.Helpers
{
    public static class DefPrinters
    {
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);
    }
}
