/*
 * Code-behind for the return-receipt grid, which passes button clicks and fiscal-number searches
 * to a ReturnReceiptGridViewModel taken from the DataContext. A search first looks in the view
 * model's recent receipts. If the receipt is not there, a dialog asks for the receipt and register
 * fiscal numbers, and the receipt is fetched through LANLARELApi. The receipt is rejected if its
 * shift's testing mode differs from the current shift's mode. Otherwise the view model's find
 * properties are set so it can load the receipt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELVARIA.Core;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.ViewModels;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReturnReceiptGrid : UserControl
    {

        /// <summary>
        /// View model taken from DataContext on first use and cached; if DataContext is not that
        /// type, each handler does nothing.
        /// </summary>
        private ReturnReceiptGridViewModel vm;
        public UCReturnReceiptGrid()
        {
            InitializeComponent();

        }
        private void SelectReceipt_Btn(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the receipt's fiscal number, which the select command
            // receives as a string.
            var fn = (sender as Button).Tag.ToString();
            if (vm == null) vm = DataContext as ReturnReceiptGridViewModel;
            if (vm != null)
                vm.SelectThisReceiptCommand.Execute(fn);
        }
        /// <summary>
        /// The Tag carries the receipt's fiscal number too: the view command looks the receipt up by
        /// it.
        /// </summary>
        private void ShowReceiptBtn_Click(object sender, RoutedEventArgs e)
        {
            var rcp_id = (sender as Button).Tag.ToString();
            if (vm == null) vm = DataContext as ReturnReceiptGridViewModel;
            if (vm != null)
                vm.ReceiptViewCommand.Execute(rcp_id);
        }
        private void TextFiler_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the Enter key starts a search; other keys just edit the filter text.
            if (e.Key == Key.Return)
            {
                this.FIndReturnRcp();
            }
        }

        private void FIndReturnRcp()
        {
            if (vm == null) vm = DataContext as ReturnReceiptGridViewModel;
            if (vm != null)
            {
                var fnRcp = vm.FiscalNumberToFind;
                // Recent receipts are checked first; if the number matches one, no dialog opens
                // and nothing more happens here.
                Receipt rcp = vm.LastReceipts.Where(x => x.FiscalNumber == fnRcp).FirstOrDefault();
                if (rcp == null)
                {
                    var fnRRO =LANLARELApi.CurrentRegister.RRO?.NumFiscal;
                    var fnRROString = fnRRO.ToString();
                    // A register fiscal number that prints as "0" is passed to the dialog as an
                    // empty string.
                    if (fnRROString == "0")
                        fnRROString = String.Empty;
                    GetReturnReceiptViewModel rct = new GetReturnReceiptViewModel(fnRcp, fnRROString);
                    var dlg = ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, rct);
                    if (dlg == true)
                    {
                        // If the entered register number does not parse, fnRRT stays 0 and the
                        // lookup runs with 0.
                        Int64.TryParse(rct.FiscalNumberRro, out var fnRRT);
                        rcp = LANLARELApi.GetReceiptByFiscalNum(rct.FiscalNumberReceipt, fnRRT);
                        if (rcp != null)
                        {
                            var receiptShiftIsTest = LANLARELApi.CheckIsTestingShiftMode(rcp.ShiftID.Value);
                            var currentShiftIsTest = LANLARELApi.CheckIsTestingShiftMode(LANLARELApi.CurrentRegister.DbShiftId);

                            // A receipt from a testing shift and one from a normal shift differ in
                            // mode; the user is warned and the receipt is not loaded.
                            if (receiptShiftIsTest != currentShiftIsTest)
                            {
                                var tested = receiptShiftIsTest ? "має ознаку «тестовий»" : "не має ознаку «тестовий»";
                                var mustAlert = !currentShiftIsTest ? "Завантаження можливе тільки у тестовому режимі ПРРО" : "Завантаження у тестовому режимі ПРРО неможливе";
                                LANLARELMessageBox.ShowOK($"Чек з ФН {fnRcp} {tested}.\n{mustAlert}");
                                return;
                            }


                            // Clearing first makes the next assignment a change even when the
                            // number equals the current one. The alternate register number is set
                            // only around that assignment and then reset to 0.
                            vm.FiscalNumberToFind = string.Empty;
                            vm.AlternateFindFNRRO = fnRRT;
                            vm.FiscalNumberToFind = rcp.FiscalNumber;
                            vm.AlternateFindFNRRO = 0;
                        }
                        else
                        {
                            // Shown when the dialog was confirmed but the lookup returned null;
                            // the search box keeps its value.
                            LANLARELMessageBox.Show($"На ФСКО відсутній фіскальний чек з ФН {rct.FiscalNumberReceipt}\nдля ПРРО з ФН {rct.FiscalNumberRro}.\nПеревірте введені дані та повторіть пошук");
                        }

                    }
                }
            }
        }

        private void BtnFindRcpInFSKO_Click(object sender, RoutedEventArgs e)
        {
            FIndReturnRcp();

        }
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Wheel delta is subtracted from the offset, so a delta of +120 (wheel up) scrolls 120
            // units up; marking it handled keeps inner controls from scrolling as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
