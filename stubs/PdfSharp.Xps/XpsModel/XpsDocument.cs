// Stand-in for PdfSharp.Xps (XpsModel): written from VELVARIA's caller (Helpers/PdfHelper.cs). It
// reads an XPS package through System.Windows.Xps.Packaging and keeps, for each fixed document, the
// size of each of its pages; page content is not read.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Xml;

namespace PdfSharp.Xps.XpsModel
{
    public class XpsDocument
    {
        public List<FixedDocument> Documents { get; } = new List<FixedDocument>();

        /// <summary>Reads the XPS package held in the stream, from its start.</summary>
        public static XpsDocument Open(Stream stream)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            var result = new XpsDocument();
            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            using (var xps = new System.Windows.Xps.Packaging.XpsDocument(package))
            {
                foreach (var documentReader in xps.FixedDocumentSequenceReader.FixedDocuments)
                {
                    var document = new FixedDocument();
                    foreach (var pageReader in documentReader.FixedPages)
                        document.Pages.Add(ReadPage(pageReader.XmlReader));
                    result.Documents.Add(document);
                }
            }
            return result;
        }

        /// <summary>The page size is the Width and Height of the FixedPage root element.</summary>
        private static FixedPage ReadPage(XmlReader reader)
        {
            reader.MoveToContent();
            return new FixedPage
            {
                Width = double.Parse(reader.GetAttribute("Width"), CultureInfo.InvariantCulture),
                Height = double.Parse(reader.GetAttribute("Height"), CultureInfo.InvariantCulture),
            };
        }
    }

    public class FixedDocument
    {
        public List<FixedPage> Pages { get; } = new List<FixedPage>();
    }

    public class FixedPage
    {
        /// <summary>Width in XPS units (1/96 inch).</summary>
        public double Width { get; set; }

        /// <summary>Height in XPS units (1/96 inch).</summary>
        public double Height { get; set; }
    }
}
