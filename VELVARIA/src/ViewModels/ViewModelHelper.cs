/*
 * Formats the decimal only while the caller's string is null; after that, the cached text is
 * returned unchanged.
 */
using VELVARIA.Core.Utils;

namespace VELVARIA.ViewModels
{
    public static class ViewModelHelper
    {
        public static string InitStringDecimal(decimal sum, ref string sumString)
        {
            if (sumString == null)
                sumString = sum.UIStyleToD2();
            return sumString;
        }
    }
}
