/*
 * Drives a headerless preview dialog for one document. The constructor prepares the document,
 * wraps it in a DocumentToDisplayViewModel for the view, and shows the send button only when mail
 * settings are given. OK always succeeds.
 */
namespace VELVARIA.ViewModels
{
    using VELVARIA.Core.Infrastructure;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Services;
    using VELVARIA.Helpers;
    using VELVARIA.Helpers.Commands;
    using VELVARIA.MainHelpers;
    using VELVARIA.ViewModels.UtilityViewModels;

    public class ReceiptPreviewViewModel : DialogViewModelBase
    {
        ReceiptViewModel receiptVM;
        private MailSettings mailSettings;
        public DocumentToDisplayViewModel Document { get; }

        public ReceiptPreviewViewModel(IDocumentViewModel document, MailSettings settings = null) : base()
        {
            HasHeader = false;

            okAction = OkClick;
            // Called before the display wrapper is created; the wrapper's constructor reads the
            // document's IsEmptyDoc to decide the footer.
            document.PrepareForDisplay();
            SendBtnVisible = settings != null;

            mailSettings = settings;

            // Null when the document is not a ReceiptViewModel, e.g. a report.
            receiptVM = document as ReceiptViewModel;

            Document = new DocumentToDisplayViewModel(document);

        }

        public bool SendBtnVisible { get; set; }
        
        bool OkClick()
        {
            return true;
        }
    }
}
