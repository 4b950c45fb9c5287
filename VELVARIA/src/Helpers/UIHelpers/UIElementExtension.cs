/*
 * Renders a WPF element to JPEG bytes: it paints the element through a VisualBrush into a
 * DrawingVisual, renders that into a bitmap enlarged by scale, then encodes the bitmap into memory
 * at the given quality.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VELVARIA.Helpers.UIHelpers
{
    public static class UIElementExtension
    {
        public static byte[] GetJpgImage(this UIElement source, double scale, int quality)
        {
            double actualHeight = source.RenderSize.Height;
            double actualWidth = source.RenderSize.Width;

            double renderHeight = actualHeight * scale;
            double renderWidth = actualWidth * scale;

            // A 20-unit strip in layout units; for a 300×100 element at scale 2 the bitmap is
            // 640×200 pixels, white on 0–40 and 600–640, with the element on 40–600.
            double margin = 20 * scale;

            RenderTargetBitmap renderTarget =
                new RenderTargetBitmap((int)(renderWidth + margin), (int)renderHeight, 96, 96, PixelFormats.Pbgra32);
            VisualBrush sourceBrush = new VisualBrush(source);

            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();

            using (drawingContext)
            {
                // The rectangles below are in layout units and are multiplied by scale here, so
                // the element is fitted into the width left after the left strip.
                drawingContext.PushTransform(new ScaleTransform(scale, scale));
                drawingContext.DrawRectangle(Brushes.White, null,
                    new Rect(new Point(0, 0),
                            new Point(actualWidth, actualHeight)));
                drawingContext.DrawRectangle(sourceBrush, null,
                    new Rect(new Point(margin / scale, 0),
                        new Point(actualWidth, actualHeight)));
                drawingContext.DrawRectangle(Brushes.White, null,
                    new Rect(new Point(actualWidth, 0),
                            new Point(actualWidth + margin / scale, actualHeight)));
            }
            // The using block has already closed the drawing context, so the visual holds its
            // finished content when it is rendered.
            renderTarget.Render(drawingVisual);

            JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
            jpgEncoder.QualityLevel = quality;
            jpgEncoder.Frames.Add(BitmapFrame.Create(renderTarget));

            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                jpgEncoder.Save(stream);
                result = stream.ToArray();
            }

            return result;
        }
    }
}
