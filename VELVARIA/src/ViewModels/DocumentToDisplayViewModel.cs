/*
 * Wraps one document view model for on-screen display and printing. The constructor decides once
 * whether the footer is shown: it stays on only when a document is given and that document is not
 * empty. The same value goes into IsntManualDocument, which cannot change later. Print builds the
 * printable object from the ObjectForPrint delegate, using a fresh UCDocumentToDisplay for that
 * one call when no delegate is set, and hands it to ReceiptPrinter together with margin settings.
 * PrintCustomReceipt instead lays the control out against the chosen printer's page width and
 * passes it to the paginator.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using VELVARIA.Core.Utils;
using System.Windows.Threading;
using VELVARIA.Core.Infrastructure;
using VELVARIA.MainHelpers;
using System.Windows.Media.Effects;
using System.Printing;

using VELVARIA.Helpers;
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.ViewModels.UtilityViewModels;
using VELVARIA.UC.Common;
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels
{
    public class DocumentToDisplayViewModel : ViewModelBase
    {
        public DocumentToDisplayViewModel(IDocumentViewModel documentViewModel)
        {
            DocumentVM = documentViewModel;
            // The right side is evaluated first, so ShowFooter is read while still at its initial
            // true and the result depends only on the document check. ShowFooter is then
            // overwritten with that result, and IsntManualDocument receives the same value.
            IsntManualDocument = ShowFooter = documentViewModel != null && !documentViewModel.IsEmptyDoc && ShowFooter;
        }

        public IDocumentViewModel DocumentVM { get; }

        public Func<byte[]> ReceiptToJpeg { get; set; }

        public Func<byte[]> ReceiptToPdf { get; set; }

        public Func<object> ObjectForPrint { get; set; }

        public bool IsntManualDocument { get; }

        private bool showFooter = true;
        public bool ShowFooter
        {
            get => showFooter;
            set
            {
                this.SetField(ref showFooter, value);                
            }
        }

        public void Print()
        {
            // Margin settings are loaded only when a user ID is present; otherwise null is passed
            // to the printer.
            LocalStorage singleMarginSettings = null;
            if (!string.IsNullOrEmpty(VELVARIA.LANLAREL.LANLARELApi.CurrentUserID))
            {
                singleMarginSettings = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage("PrintMarginSettings");
            }
            // The fallback delegate is added only for this call and removed afterwards. A delegate
            // set by the caller is left untouched, and a later call still finds ObjectForPrint
            // null.
            bool toRemoveFunc = false;
            if (ObjectForPrint == null)
            {
                ObjectForPrint += ControlToPrint;
                toRemoveFunc = true;
            }

            ReceiptPrinter.PrintReceipt( this, ObjectForPrint(), singleMarginSettings);
            if (toRemoveFunc)
            {
                ObjectForPrint -= ControlToPrint;
            }
        }

        private object ControlToPrint()
        {
            return new UCDocumentToDisplay();

        }

        public void PrintCustomReceipt(System.Windows.Controls.PrintDialog dlg, PrinterPropertiesModel customSettings)
        {
            LocalStorage storage = ServiceLocator.Get<ILocalStorageFactory>().CreateStorage("PrintMarginSettings");

            var uc = ObjectForPrint() as System.Windows.Controls.Control;

            // The queue's user ticket is applied to the dialog so that the page width read next
            // reflects that printer's media size.
            dlg.PrintTicket = dlg.PrintQueue.UserPrintTicket;
            uc.Width = (long)dlg.PrintTicket.PageMediaSize.Width.Value;
            uc.DataContext = this;
            // Measuring with unbounded height makes the control report its full content height,
            // which the paginator then splits into pages.
            uc.Measure(new System.Windows.Size(dlg.PrintableAreaWidth, double.PositiveInfinity));
            uc.Arrange(new Rect(uc.DesiredSize));
            uc.UpdateLayout();

            PrintWithPaginator.PrintByPages(dlg, uc, customSettings, false);  
        }

    }
}
