/*
 * Prints a WPF element as a receipt by rendering it once to a tall bitmap and cutting that bitmap
 * into page-sized horizontal slices. PrintByPages lays out the element for the chosen page and
 * margins and renders it at 600 DPI, or at 200 DPI if it is at least 5000 units tall. It then asks
 * FindPrintRowBreakpoint for a near-white row at or above each page boundary, so that lines of
 * text are not split. GeneratePrintPageContent turns each slice into a FixedPage; the GDI handles
 * it creates are kept in lstClearDataBmp and released only after PrintDocument. Borders, DPI,
 * extents and the white-pixel threshold are static fields shared by all calls, so Init and the
 * resets inside PrintByPages must run before each print.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VELVARIA.Helpers
{
    class PrintWithPaginator
    {
        /// <summary>
        /// Margins in WPF units placed around each FixedPage; the image shrinks by twice each
        /// value.
        /// </summary>
        public static int horzBorder;
        public static int vertBorder;
        /// <summary>
        /// Render resolution: Init sets 600, and PrintByPages lowers both values to 200 for
        /// elements at least 5000 units tall, which keeps the bitmap smaller.
        /// </summary>
        static double dpiX;
        static double dpiY;


        /// <summary>
        /// Fallback printable extent and origin, used wherever the printer reports no
        /// PageImageableArea.
        /// </summary>
        static double ExtentWidth = 0;
        static double ExtentHeight = 0;
        static double OriginWidth = 0;
        static double OriginHeight = 0;
        /// <summary>
        /// White-pixel threshold for a break row, taken from the bitmap's first four rows on the
        /// first FindPrintRowBreakpoint call and reset to 0 after each pagination, so the next
        /// print measures it again.
        /// </summary>
        private static int CountWhitePixelFromRow = 0;
        /// <summary>
        /// Cropped bitmaps and their GDI handles from every generated page, kept until printing is
        /// done and then disposed.
        /// </summary>
        public static List<ClearBmpData> lstClearDataBmp = new List<ClearBmpData>();

        /// <summary>
        /// Frees the GDI bitmap returned by Bitmap.GetHbitmap, which garbage collection does not
        /// release.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        static PrintWithPaginator()
        {
            Init();
        }

        /// <summary>
        /// Restores defaults that an earlier PrintByPages call may have changed, such as the 200
        /// DPI used for tall elements.
        /// </summary>
        public static void Init()
        {
            horzBorder = 0;
            vertBorder = 15;
            dpiX = 600;
            dpiY = 600;
        }

        /// <summary>
        /// Returns false only when dlg or element is null. Otherwise it returns true even if
        /// PrintDocument failed, since that error is logged and shown in a message box. A layout or
        /// rendering exception is logged and rethrown after the element's size has been reset. A
        /// null marginSettings is replaced by a new PrinterPropertiesModel.
        /// </summary>
        public static bool PrintByPages(System.Windows.Controls.PrintDialog dlg, FrameworkElement element, PrinterPropertiesModel marginSettings, bool isAbsentUserPrinterSetting = false)
        {
            Init();
            if (marginSettings == null)
            {
                marginSettings = new PrinterPropertiesModel();
            }

            FrameworkElement visual = element;
            System.Drawing.Bitmap bmp = null;

            // Height is checked before any layout change here, so the DPI choice uses the
            // element's current size.
            if (visual != null && visual.ActualHeight >= 5000)
            {
                dpiX = dpiY = 200;
            }

            lstClearDataBmp.Clear();

            if (dlg != null && visual != null)
            {
                // The wait cursor is cleared in the finally below whether or not layout succeeds.
                Mouse.OverrideCursor = Cursors.Wait;
                PrintCapabilities capabilities = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket);

                dlg.PrintTicket.PageBorderless = PageBorderless.None;
                // Bitmap pixels per WPF unit: 600/96 = 6.25 by default, so a 794-unit-wide element
                // renders about 4962 pixels wide; at 200 DPI the ratio is about 2.08.
                double pageRatio = dpiY / 96;
                FixedDocument doc = new FixedDocument();

                try
                {
                    // With no user printer settings on A4 or Letter paper, the left and right
                    // margins are forced to 72 before they are used below.
                    if ((dlg.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.ISOA4 || dlg.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.NorthAmericaLetter) && isAbsentUserPrinterSetting)
                    {
                        marginSettings.LeftMargin = 72;
                        marginSettings.RightMargin = 72;
                    }

                    // A zero sum of left and right margins keeps the element's own Width;
                    // otherwise it is laid out to the printable width.
                    visual.Width = marginSettings.LeftMargin + marginSettings.RightMargin == 0 ? element.Width : dlg.PrintableAreaWidth;
                    visual.UpdateLayout();
                    visual.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    ExtentWidth = dlg.PrintableAreaWidth;
                    ExtentHeight = dlg.PrintableAreaHeight;
                    OriginWidth = 0;
                    OriginHeight = 0;

                    // Only A4 and Letter pages get the 15-unit top and bottom border on each page.
                    if (dlg.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.ISOA4 || dlg.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.NorthAmericaLetter)
                        vertBorder = 15;
                    else
                        vertBorder = 0;

                    double width = element.ActualWidth;
                    double scaleForWidth = 0;
                    double scale = 0;

                    // Any nonzero margin is written into the element itself. The named Header,
                    // Body and Footer grids and the EndReceipt text block get the left and right
                    // margins, Header gets the top margin and Footer the bottom one. Each lookup
                    // must find its element, because the result is used without a null check.
                    if (marginSettings.TopMargin != 0 || marginSettings.BottomMargin != 0
                        || marginSettings.LeftMargin != 0 || marginSettings.RightMargin != 0)
                    {
                        // 96/25.4 = 3.7795...: WPF units per millimetre, so 10 becomes about 37.8
                        // units.
                        var leftMargin = 3.7795275590551185 * marginSettings.LeftMargin; //Left
                        var rightMargin = 3.7795275590551185 * marginSettings.RightMargin; //Right
                        var topMargin = 3.7795275590551185 * marginSettings.TopMargin; //Top
                        var bottomMargin = 3.7795275590551185 * marginSettings.BottomMargin; //Bottom

                        var grid1 = WPFHelper.GetChildOfType<System.Windows.Controls.Grid>(visual, "Header");
                        System.Windows.Thickness margin1 = grid1.Margin;
                        grid1.Margin = new System.Windows.Thickness(leftMargin, topMargin, rightMargin, margin1.Bottom);

                        var grid2 = WPFHelper.GetChildOfType<System.Windows.Controls.Grid>(visual, "Body");
                        System.Windows.Thickness margin2 = grid2.Margin;
                        grid2.Margin = new System.Windows.Thickness(leftMargin, margin2.Top, rightMargin, margin2.Bottom);

                        var grid3 = WPFHelper.GetChildOfType<System.Windows.Controls.Grid>(visual, "Footer");
                        System.Windows.Thickness margin3 = grid3.Margin;
                        grid3.Margin = new System.Windows.Thickness(leftMargin, margin3.Top, rightMargin, bottomMargin);

                        var EndReceipt = WPFHelper.GetChildOfType<System.Windows.Controls.TextBlock>(visual, "EndReceipt");
                        EndReceipt.Foreground = new SolidColorBrush((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString("#000000")));
                        EndReceipt.Margin = new System.Windows.Thickness(leftMargin, 0, rightMargin, 0);

                        // Layout is refreshed so that DesiredSize reflects the new margins before
                        // rendering.
                        visual.UpdateLayout();
                        visual.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        visual.UpdateLayout();
                    }

                    // With print scaling above 100 percent the element is shrunk. For each axis
                    // the factor is 2 - media/imageable: width 816 over imageable 768 gives 2 -
                    // 1.0625 = 0.9375, and at 125 percent the element width becomes 816 * 93.75 /
                    // 125 = 612. The height factor is applied as a uniform ScaleTransform.
                    if (dlg.PrintTicket.PageScalingFactor != null && dlg.PrintTicket.PageScalingFactor > 100)
                    {
                        var ratio = (double)(dlg.PrintTicket.PageMediaSize.Width / capabilities.PageImageableArea.ExtentWidth - (dlg.PrintTicket.PageMediaSize.Width / capabilities.PageImageableArea.ExtentWidth - 1) * 2);
                        scaleForWidth = (double)(dlg.PrintTicket.PageMediaSize.Width * (ratio * 100) / dlg.PrintTicket.PageScalingFactor);
                        scale = (double)(dlg.PrintTicket.PageMediaSize.Height / capabilities.PageImageableArea.ExtentHeight - (dlg.PrintTicket.PageMediaSize.Height / capabilities.PageImageableArea.ExtentHeight - 1) * 2);
                        visual.LayoutTransform = new ScaleTransform(scale, scale);
                        visual.Width = scaleForWidth;
                        visual.UpdateLayout();
                    }

                    // Without scaling, the width measured earlier, before the margins changed, is
                    // used; the height comes from the last measure.
                    var newSize = new System.Windows.Size(scaleForWidth == 0 ? width : scaleForWidth, visual.DesiredSize.Height);
                    visual.Measure(newSize);
                    visual.Arrange(new Rect(newSize));
                    visual.UpdateLayout();
                    // Width uses ActualWidth and height uses DesiredSize.Height, both multiplied
                    // by pageRatio, so the bitmap holds the whole element at the chosen DPI.
                    RenderTargetBitmap renderTargetBitmap =
                        new RenderTargetBitmap((int)(visual.ActualWidth * pageRatio),
                            (int)(visual.DesiredSize.Height * pageRatio),
                            dpiX, dpiY, PixelFormats.Pbgra32);

                    renderTargetBitmap.Render(visual);

                    // Going through PNG turns the WPF bitmap into a System.Drawing.Bitmap that
                    // FindPrintRowBreakpoint can scan with LockBits.
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    BitmapFrame outputFrame = BitmapFrame.Create(renderTargetBitmap);
                    encoder.Frames.Add(outputFrame);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        encoder.Save(stream);
                        bmp = new System.Drawing.Bitmap(stream);
                        using (bmp)
                        {
                            doc.DocumentPaginator.PageSize = new System.Windows.Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);

                            int currentTopLine = 0;
                            int currentBottomLine = 0;
                            // Page height in bitmap pixels is the imageable height times
                            // pageRatio, e.g. 1056 * 6.25 = 6600.
                            int standardPageHeight = (int)((capabilities.PageImageableArea?.ExtentHeight ?? ExtentHeight) * pageRatio);

                            // Cuts full pages while more than one page of pixels remains below the
                            // current bottom. Example with a 15000-pixel bitmap and 6600-pixel
                            // pages: the first boundary 6600 may move up to a white row such as
                            // 6580, and the second lands near 13180. Then 13180 is not below 8400,
                            // so the loop ends and the rest becomes the last page.
                            // currentBottomLine stays below bmp.Height, so only existing rows are
                            // read.
                            while (currentBottomLine < bmp.Height - standardPageHeight)
                            {
                                currentBottomLine += standardPageHeight;
                                currentBottomLine = FindPrintRowBreakpoint(bmp, currentTopLine, currentBottomLine);
                                PageContent page = GeneratePrintPageContent(bmp, currentTopLine, currentBottomLine, doc.DocumentPaginator.PageSize.Width,
                                    doc.DocumentPaginator.PageSize.Height, capabilities);
                                doc.Pages.Add(page);
                                currentTopLine = currentBottomLine;
                            }

                            // The last slice always runs to the end of the bitmap, so a bitmap no
                            // taller than one page yields a single page.
                            PageContent page1 = GeneratePrintPageContent(bmp, currentTopLine, bmp.Height,
                                doc.DocumentPaginator.PageSize.Width, doc.DocumentPaginator.PageSize.Height,
                                capabilities);
                            doc.Pages.Add(page1);

                        }
                        CountWhitePixelFromRow = 0;

                        encoder = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    throw ex;
                }
                finally
                {
                    // Restores the element for on-screen use with auto width, an identity
                    // transform and a layout pass at the imageable size; margins written into
                    // Header, Body, Footer and EndReceipt stay as set.
                    Mouse.OverrideCursor = null;

                    visual.Width = double.NaN;
                    visual.UpdateLayout();
                    visual.LayoutTransform = new ScaleTransform(1, 1);

                    var size = new System.Windows.Size(capabilities.PageImageableArea?.ExtentWidth ?? ExtentWidth, capabilities.PageImageableArea?.ExtentHeight ?? ExtentHeight);

                    visual.Measure(size);
                    visual.Arrange(new Rect(new Point(capabilities.PageImageableArea?.OriginWidth ?? OriginWidth, capabilities.PageImageableArea?.OriginHeight ?? OriginHeight), size));
                }

                try
                {
                    // Prints the pages built above; if the first try threw, control never reaches
                    // this point.
                    dlg.PrintDocument(doc.DocumentPaginator, "Чек(VELVARIA)");
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    LANLARELMessageBox.Show("Помилка під час друку.");
                }
                finally
                {
                    try
                    {
                        // Runs whether or not PrintDocument succeeded, releasing every cloned
                        // bitmap and GDI handle created for the pages.
                        foreach (var item in lstClearDataBmp)
                        {
                            item.Dispose();
                        }
                        lstClearDataBmp.Clear();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }


                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the row at which to cut. Scanning upward from bottomLine to topLine+1, it picks
        /// the first row whose white-pixel count reaches CountWhitePixelFromRow, or else bottomLine
        /// itself. Example: with a threshold of 4960 on a 4962-pixel-wide image and a bottom of
        /// 6600, if rows 6600 to 6581 hold text and row 6580 is blank, 6580 is returned.
        /// </summary>
        static unsafe int FindPrintRowBreakpoint(System.Drawing.Bitmap bmp, int topLine, int bottomLine)
        {
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Locking as 24bpp gives 3 bytes per pixel in B, G, R order whatever the bitmap's own
            // format; the bits are unlocked on both return paths.
            BitmapData bitmapData = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            int bytesPerPixel = 3;
            byte* firstRow = (byte*)bitmapData.Scan0.ToPointer();
            int stride = bitmapData.Stride;

            // The threshold is the largest white count among the first four rows, treated as the
            // blank margin at the top of the render; a row counts as a break when it is at least
            // that white.
            if (CountWhitePixelFromRow == 0)
            {
                var listCountWhitePixel = new List<int>();
                for (int j = 0; j < 4; j++)
                {
                    byte* row = firstRow + j * stride;
                    int count = 0;
                    count = GetAmountWhitePixels(row, bmp.Width, bytesPerPixel);
                    listCountWhitePixel.Add(count);
                }
                CountWhitePixelFromRow =  listCountWhitePixel.Max();
            }

            // The loop stops above topLine, so a page never ends at its own start; if no row
            // qualifies, the page is cut at bottomLine, possibly through text.
            for (int i = bottomLine; i > topLine; i--)
            {
                byte* row = firstRow + i * stride;

                int amountWhitePixels = GetAmountWhitePixels(row, bmp.Width, bytesPerPixel);

                if (amountWhitePixels >= CountWhitePixelFromRow)
                {
                    bmp.UnlockBits(bitmapData);
                    return i;
                }
            }
            bmp.UnlockBits(bitmapData);
            return bottomLine;
        }

        /// <summary>
        /// Counts pixels whose three channel bytes all exceed 250; every channel gets the same
        /// test, so which byte is read as which colour does not change the count.
        /// </summary>
        static unsafe int GetAmountWhitePixels(byte* row, int width, int bytesPerPixel)
        {
            int count = 0;

            for (int i = 0; i < width; i++)
            {
                int position = i * bytesPerPixel;
                int positionGreen = position + 1;
                int positionRed = position + 2;

                byte blue = row[positionRed];
                byte green = row[positionGreen];
                byte red = row[position];

                if (blue > 250
                    && green > 250
                    && red > 250)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Builds one printable page from bitmap rows top through bottom-1. Those rows are cloned,
        /// turned into an HBITMAP and a WPF BitmapSource, and placed in a FixedPage of the
        /// printable size. The clone and its handle are recorded in lstClearDataBmp so they can be
        /// released after printing.
        /// </summary>
        static PageContent GeneratePrintPageContent(System.Drawing.Bitmap bmp, int top, int bottom, double pageWidth, double PageHeight, PrintCapabilities capabilities)
        {
            PageContent page = new PageContent();
            FixedPage fixedPage = new FixedPage();
            fixedPage.Width = pageWidth;
            fixedPage.Height = PageHeight;

            int cropHeight = bottom - top;
            Rectangle rect = new Rectangle(0, top, bmp.Width, cropHeight);

            System.Drawing.Imaging.PixelFormat format = bmp.PixelFormat;
            System.Drawing.Bitmap cloneBitmap = bmp.Clone(rect, format);

            IntPtr hBitmap = cloneBitmap.GetHbitmap();
            Image image = new Image();
            BitmapSource bitmapSource =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(cloneBitmap.Width, cloneBitmap.Height));
            image.Source = bitmapSource;
            image.VerticalAlignment = VerticalAlignment.Top;
            fixedPage.Children.Add(image);
            ((IAddChild)page).AddChild(fixedPage);

            // The image box starts at the imageable origin and fills the imageable extent minus
            // the borders; with Image's default Uniform stretch the slice keeps its aspect ratio
            // inside that box and sits at the top.
            fixedPage.Margin = new Thickness(horzBorder, vertBorder, horzBorder, vertBorder);
            FixedPage.SetLeft(image, capabilities.PageImageableArea?.OriginWidth ?? OriginWidth);
            FixedPage.SetTop(image, capabilities.PageImageableArea?.OriginHeight ?? OriginHeight);
            image.Width = (capabilities.PageImageableArea?.ExtentWidth ?? ExtentWidth) - horzBorder * 2;
            image.Height = (capabilities.PageImageableArea?.ExtentHeight ?? ExtentHeight) - vertBorder * 2;
            ClearBmpData clearBmpData = new ClearBmpData(cloneBitmap, hBitmap);
            lstClearDataBmp.Add(clearBmpData);
            return page;
        }
        /// <summary>
        /// Owns one cloned bitmap and its HBITMAP; Dispose sets both to null after releasing them,
        /// so a second call does nothing more.
        /// </summary>
        public class ClearBmpData : IDisposable
        {
            private System.Drawing.Bitmap bmp;
            private IntPtr hBitmap;
            public ClearBmpData(System.Drawing.Bitmap bmp, IntPtr hBitmap)
            {
                this.bmp = bmp;
                this.hBitmap = hBitmap;
            }

            public void Dispose()
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                    bmp = null;
                }
                if (hBitmap != IntPtr.Zero)
                {
                    DeleteObject(hBitmap);
                    hBitmap = IntPtr.Zero;
                }
            }
        }
    }
}
