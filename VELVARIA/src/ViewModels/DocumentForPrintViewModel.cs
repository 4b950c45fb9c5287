/*
 * Wraps one document for a dialog without a header. The document is prepared for display and
 * wrapped in DocumentToDisplayViewModel, and printing is delegated to that wrapper. For a document
 * registered just now, a success image is chosen: receipts get one image and any other document
 * gets another. OK always closes with true.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using System.Windows.Input;
using System.Windows.Media;
using VELVARIA.ViewModels.UtilityViewModels;


namespace VELVARIA.ViewModels
{
    public class DocumentForPrintViewModel : DialogViewModelBase
    {
        private readonly IBusinessUnitEngine buEngine;
        private readonly MainHelper manager;
        public DocumentForPrintViewModel(IDocumentViewModel document, bool registeredRightnow = false)
        {
            this.buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            this.manager = MainHelper.Instance;

            HasHeader = false;
            okAction = OkClick;
            // This is called before wrapping, so the wrapper is built from the prepared document.
            document.PrepareForDisplay();
            Document = new DocumentToDisplayViewModel(document);
            IsRegisteredRightnow = registeredRightnow;
            if (IsRegisteredRightnow)
            {
                if(document is ReceiptViewModel)
                {
                    SuccessOperationImage = WPFHelper.GetImage("successOperation_svg");
                    return;
                }
                SuccessOperationImage = WPFHelper.GetImage("successOperationReport_svg");
            }
        }

        public bool IsRegisteredRightnow { get; set; }
        public ImageSource SuccessOperationImage { get; set; }
        public DocumentToDisplayViewModel Document { get; }

        


        private string сustomerEmail = string.Empty;

        /// <summary>
        /// A new, always-enabled command is created on each read of this property.
        /// </summary>
        public ICommand PrintReportCommand => new RelayCommand(p => true, PrintReport);
        public void PrintReport()
        {
            Document.Print();
        }
        /// <summary>
        /// This is false for any document that is not a ReceiptViewModel.
        /// </summary>
        public bool HasSales => (Document.DocumentVM as ReceiptViewModel)?.HasSales ?? false;
        
         
        public string CustomerEmail
        {
            get => сustomerEmail;
            set => SetField(ref сustomerEmail, value, nameof(CustomerEmail));
        }

       

        private bool OkClick()
        {
            // OK has no condition, so the base class always closes the dialog with true.
            return true;
        } 
    }
}
