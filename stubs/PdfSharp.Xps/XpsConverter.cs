// Stand-in for PdfSharp.Xps (XpsConverter): written from VELVARIA's caller (Helpers/PdfHelper.cs).
// It does not convert XPS content to PDF: each page it creates in the PDF document has the size of
// the XPS page, and RenderPage leaves it blank.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public class XpsConverter
    {
        private readonly PdfDocument pdfDocument;
        private readonly XpsDocument xpsDocument;

        public XpsConverter(PdfDocument pdfDocument, XpsDocument xpsDocument)
        {
            this.pdfDocument = pdfDocument;
            this.xpsDocument = xpsDocument;
        }

        /// <summary>
        /// Adds a page of the size of the XPS page at that index of the first fixed document
        /// (XPS units are 1/96 inch, PDF points 1/72 inch).
        /// </summary>
        public PdfPage CreatePage(int xpsPageIndex)
        {
            FixedPage fixedPage = xpsDocument.Documents[0].Pages[xpsPageIndex];
            PdfPage page = pdfDocument.AddPage();
            page.Width = XUnit.FromPoint(fixedPage.Width * 72 / 96);
            page.Height = XUnit.FromPoint(fixedPage.Height * 72 / 96);
            return page;
        }

        /// <summary>The stand-in draws nothing: the page keeps only its size.</summary>
        public void RenderPage(PdfPage page, int xpsPageIndex)
        {
        }
    }
}
