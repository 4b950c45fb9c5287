/*
 * Converts a WPF Grid into PDF bytes by writing it to an in-memory XPS package and converting that
 * package with PdfSharp's XPS converter. Each fixed document in the XPS becomes its own
 * PdfDocument with portrait pages. The bytes of the last document converted are returned, and any
 * conversion exception yields null.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using PdfSharp.Pdf;
using PdfSharp.Xps;

namespace VELVARIA.Helpers
{
    public class PdfHelper
    {
        public byte[] GetPdfByte(double with, double height, Grid item)
        {
            byte[] byteBase64 = null;

            Grid grid = new Grid();
            grid = item;
            // The margin is applied only for the XPS write; afterwards the grid keeps (0,0,5,0),
            // not its earlier margin, and since grid is the caller's item the caller sees that
            // change.
            grid.Margin = new Thickness(10, 0, 10, 0);
            MemoryStream msXps = new MemoryStream();
            Package package = Package.Open(msXps, FileMode.Create);
            XpsDocument xpsDoc = new XpsDocument(package);
            XpsDocument.CreateXpsDocumentWriter(xpsDoc).Write(grid);
            xpsDoc.Close();
            package.Close();
            grid.Margin = new Thickness(0, 0, 5, 0);

            // Reads back the same stream the XPS writer filled, after the package was closed so
            // its contents are complete.
            PdfSharp.Xps.XpsModel.XpsDocument xpsDocument = PdfSharp.Xps.XpsModel.XpsDocument.Open(msXps);
            try
            {
                int i = 0;
                foreach (PdfSharp.Xps.XpsModel.FixedDocument fixedDocument in xpsDocument.Documents)
                {
                    PdfSharp.Pdf.PdfDocument pdfDocument = new PdfSharp.Pdf.PdfDocument();
                    XpsConverter converter = new XpsConverter(pdfDocument, xpsDocument);
                    int j = 0;
                    foreach (PdfSharp.Xps.XpsModel.FixedPage fixedPage in fixedDocument.Pages)
                    {
                        // j is the page index within the current fixed document; CreatePage and
                        // RenderPage must receive the same index.
                        PdfSharp.Pdf.PdfPage page = converter.CreatePage(j);
                        page.Orientation = PdfSharp.PageOrientation.Portrait;
                        converter.RenderPage(page, j);
                        j++;
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        pdfDocument.Save(ms);
                        byteBase64 = ms.ToArray();
                    }

                    i++;
                }
            }
            catch (Exception ex)
            {
                return null;
            }

            return byteBase64;
        }
    }
}
