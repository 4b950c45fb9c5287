using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VELVARIA.Helpers.MessageBox
{
    static class MessageBoxUtil
    {

        internal static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle,
            System.Windows.Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Adding the _ infront will allow you to jump to the button with the underscore then selsect the button with the Enter key
        /// </summary>
        static internal string TryAddKeyboardAccellerator(this string input)
        {
            // An underscore anywhere leaves the text unchanged. Otherwise "Yes" becomes "_Yes" and
            // Y becomes its access key.
            if (input.Contains("_"))
            {
                return input;
            }

            return "_" + input;

        }
    }
}
