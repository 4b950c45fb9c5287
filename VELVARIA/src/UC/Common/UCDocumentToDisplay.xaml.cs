/*
 * Displays a document view model and answers its export requests. When the DataContext is a
 * DocumentToDisplayViewModel, the control attaches handlers to the view model's ReceiptToJpeg,
 * ObjectForPrint and ReceiptToPdf events. These handlers return a JPEG of this control, a new
 * UCDocumentToDisplay instance, and PDF bytes built from receiptGrid, respectively.
 */
using VELVARIA.Helpers;
using VELVARIA.Helpers.UIHelpers;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Common
{
    public partial class UCDocumentToDisplay : UserControl
    {
        public UCDocumentToDisplay()
        {
            InitializeComponent();
            // The element names are assigned in code, after InitializeComponent has created the
            // elements.
            FooterValueKey.Name = "Footer";
            BodyValueKey.Name = "Body";
            HeaderValueKey.Name = "Header";
            FooterEndValueKey.Name = "EndReceipt";
            this.DataContextChanged += UCReceiptToDisplay_DataContextChanged;
        }

        private void UCReceiptToDisplay_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are removed from the old view model before being added to the new one, so a
            // replaced view model no longer calls back into this control; contexts of any other
            // type are ignored by the as-casts.
            if (e.OldValue != null)
            {
                DocumentToDisplayViewModel oldViewModel = e.OldValue as DocumentToDisplayViewModel;
                if (oldViewModel != null)
                {
                    oldViewModel.ReceiptToJpeg -= ReceiptToJpeg;
                    oldViewModel.ObjectForPrint -= ControlToPrint;
                    oldViewModel.ReceiptToPdf -= ReceiptToPdf;
                }
            }
            if (e.NewValue != null)
            {
                DocumentToDisplayViewModel ReceiptToDisplayViewModel = e.NewValue as DocumentToDisplayViewModel;
                if (ReceiptToDisplayViewModel != null)
                {
                    ReceiptToDisplayViewModel.ReceiptToJpeg += ReceiptToJpeg;
                    ReceiptToDisplayViewModel.ObjectForPrint += ControlToPrint;
                    ReceiptToDisplayViewModel.ReceiptToPdf += ReceiptToPdf;
                }
            }
        }

        private byte[] ReceiptToJpeg()
        {
            // Генеруємо зображення чеку
            return UIElementExtension.GetJpgImage(this, 1.0, 100);
        }

        private object ControlToPrint()
        {

            // Returns a separate new instance rather than the control on screen.
            return new UCDocumentToDisplay();
        }

        private byte[] ReceiptToPdf()
        {
            // Конвертуємо Receipt в PDF
            PdfHelper pdfGen = new PdfHelper();
            // Uses the grid's rendered ActualWidth and ActualHeight, which are zero until the grid
            // has been laid out.
            return pdfGen.GetPdfByte(receiptGrid.ActualWidth, receiptGrid.ActualHeight, receiptGrid);
        }
    }
}
