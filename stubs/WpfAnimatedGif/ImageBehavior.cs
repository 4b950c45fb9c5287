// Stand-in for WpfAnimatedGif (ImageBehavior): written from VELVARIA's callers, which only set
// AutoStart to restart the splash and wait animations. It does not animate (that belongs to a
// renderer): starting shows the image's first frame.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AutoStartProperty =
            DependencyProperty.RegisterAttached("AutoStart", typeof(bool), typeof(ImageBehavior), new PropertyMetadata(true, AutoStartChanged));

        public static void SetAutoStart(Image image, bool value)
        {
            image.SetValue(AutoStartProperty, value);
        }

        /// <summary>
        /// On start, a frame decoded from a multi-frame image (such as a GIF) is replaced by the
        /// decoder's first frame; any other source already shows its first frame.
        /// </summary>
        private static void AutoStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Image image && (bool)e.NewValue
                && image.Source is BitmapFrame frame && frame.Decoder != null && frame.Decoder.Frames.Count > 0)
            {
                image.Source = frame.Decoder.Frames[0];
            }
        }
    }
}
