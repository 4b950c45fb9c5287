/*
 * Turns base64 text or raw bytes into a frozen WPF BitmapImage, returning null for empty input or
 * image data that cannot be decoded. The string overload decodes the base64 and hands the bytes to
 * the byte overload, which loads the image and logs failures.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace VELVARIA.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// Convert Base64 to BitmapImage.
        /// </summary>
        /// <param name="base64">String base64.</param>
        /// <returns>Returns an image or returns null.</returns>
        public static BitmapImage ConvertToImage(string base64)
        {
            if (!string.IsNullOrWhiteSpace(base64))
            {
                // Invalid base64 throws FormatException here, outside the byte overload's try, so
                // it reaches the caller instead of returning null.
                return ConvertToImage(Convert.FromBase64String(base64));
            }

            return null;
        }

        /// <summary>
        /// Convert byte[] to BitmapImage.
        /// </summary>
        /// <param name="logoBytes">File bytes.</param>
        /// <returns>Returns an image or returns null.</returns>
        public static BitmapImage ConvertToImage(byte[] logoBytes)
        {
            if (logoBytes == null || logoBytes.Length ==0)
            {
                return null;
            }

            BitmapImage logo = new BitmapImage();
            try
            {
                using (var mem = new MemoryStream(logoBytes))
                {
                    mem.Position = 0;
                    logo.BeginInit();
                    logo.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad reads the whole stream during EndInit, which lets the using block
                    // dispose the stream right afterwards.
                    logo.CacheOption = BitmapCacheOption.OnLoad;
                    logo.UriSource = null;
                    logo.StreamSource = mem;
                    logo.EndInit();
                }
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                logo.Freeze();
            }
            catch (Exception ex)
            {
                Core.Utils.Logger.LogException(nameof(ConvertToImage),ex,$"Помилка завантаження логотипу, некоректний формат файлу");
                return null;
            }

            return logo;
        }
    }
}
