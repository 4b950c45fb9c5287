/*
 * Prints a receipt control through a WPF PrintDialog. A stored DefaultPrinterName, if set, selects
 * the queue by temporarily making it the system default; otherwise the user picks one in the
 * dialog. The control's width is fitted to the paper, its data context set and layout forced
 * before PrintWithPaginator prints it. The previous default printer is restored in finally, and
 * errors are logged and shown in a message box.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Infrastructure.LocalStorage;
using System;
using System.Printing;
using System.Windows.Controls;

namespace VELVARIA.Helpers
{
    public static class ReceiptPrinter
    {
        /// <summary>
        /// Static and overwritten from stored settings on each PrintReceipt call.
        /// </summary>
        public static string PrinterName = String.Empty;

        public static void PrintReceipt(object usefulData, object controlToPrint, LocalStorage storage)
        {
            // Captured before anything changes the default, so finally can restore it.
            var defaultPrintQueue = LocalPrintServer.GetDefaultPrintQueue();
            var defPrinterName = String.Empty;

            try
            {
                MainData.GetCrtParam(0L, "DefaultPrinterName", out PrinterName);

                var server = new LocalPrintServer();
                var localPrintQueues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

                if (defaultPrintQueue != null)
                    defPrinterName = defaultPrintQueue.Name;

                var printDialog = new System.Windows.Controls.PrintDialog();
                // If the stored name matches no local or connected queue, the dialog keeps its
                // initial queue and nothing is shown to the user.
                if (!String.IsNullOrEmpty(PrinterName))
                {
                    foreach (var item in localPrintQueues)
                    {
                        if (PrinterName == item.Name)
                        {
                            DefPrinters.SetDefaultPrinter(item.Name);
                            printDialog.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();
                            break;
                        }
                    }
                }
                else
                {                    
                    // Cancelling ends printing; finally still runs.
                    if (printDialog.ShowDialog() != true)
                        return;
                }

                var pProp = false;
                var receiptProps = storage?.GetStorageValPrm<PrinterPropertiesModel>(printDialog.PrintQueue.FullName, out pProp);
                var element = controlToPrint as Control;

                // Read before the ticket is replaced by the queue's user ticket, so a count above
                // 1 chosen in the dialog is carried over.
                var copyCount = printDialog.PrintTicket.CopyCount;

                printDialog.PrintTicket = printDialog.PrintQueue.UserPrintTicket;
                Logger.LogDebug($"Друк чека. Кількість копій (встановлено за замовчуванням) =" + printDialog.PrintTicket);
                if (copyCount > 1)
                {
                    printDialog.PrintTicket.CopyCount = copyCount;

                    Logger.LogDebug($"Друк чека. Кількість копій (встановлено користувачем) =" + printDialog.PrintTicket.CopyCount);
                }
                if (printDialog.PrintTicket.CopyCount == 0)
                {
                    printDialog.PrintTicket.CopyCount = 1;

                    Logger.LogDebug($"Друк чека. Кількість копій було 0, встановлено програмно до 1. CopyCount={printDialog.PrintTicket.CopyCount}");
                }
                
                // Media under 300 wide get a control 10 narrower than the paper, e.g. 280 gives
                // 270; A4 and Letter get a centred 350, other media 262.
                if (printDialog.PrintTicket.PageMediaSize.Width < 300)
                {
                    element.Width = (double)((long)printDialog.PrintTicket.PageMediaSize.Width.Value - 10L);
                }
                else
                {
                    if (printDialog.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.ISOA4 ||
                        printDialog.PrintTicket.PageMediaSize.PageMediaSizeName == PageMediaSizeName.NorthAmericaLetter)
                    {
                        element.Width = 350;
                        element.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        element.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                    }
                    else
                    {
                        element.Width = 262;
                    }
                }

                element.DataContext = usefulData;

                // Measuring at the printable width with unbounded height, then arranging at the
                // desired size, fixes the control's final size before pagination.
                element.Measure(new System.Windows.Size(printDialog.PrintableAreaWidth, double.PositiveInfinity));
                element.Arrange(new System.Windows.Rect(element.DesiredSize));
                element.UpdateLayout();
                
                PrintWithPaginator.PrintByPages(printDialog, element, receiptProps, pProp);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                LANLARELMessageBox.Show("Помилка під час друку.");
            }
            finally
            {               
                // Undoes any default-printer switch made above.
                if(!string.IsNullOrEmpty(defPrinterName))
                    DefPrinters.SetDefaultPrinter(defPrinterName);
            }
        }
    }
}
