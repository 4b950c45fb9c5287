/*
 * Code-behind for the receipt positions grid. It routes excise stamp scans from the shared barcode
 * scanner manager to the selected row. It subscribes on Loaded and unsubscribes on Unloaded, so
 * only a control in the visual tree gets scans. It also replaces default ScrollViewer wheel
 * scrolling.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Компонент чеку з модифікаціями для КРРО (без кількості з оплатами)
    /// </summary>
    public partial class UCReceiptGrid : UserControl
    {
        public UCReceiptGrid()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MainData.BarcodeScanerManager.OnBarcodeExciseStampScanerEventArgsPressed += BarcodeScanerExciseStampEventArgs;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MainData.BarcodeScanerManager.OnBarcodeExciseStampScanerEventArgsPressed -= BarcodeScanerExciseStampEventArgs;
        }

        private void BarcodeScanerExciseStampEventArgs(object sender, BarcodeScanerEventArgs e)
        {
            // Null event args and empty scans are dropped. With no selected row, or a row that is
            // not a ReceiptPositionViewModel, the null-conditional call does nothing.
            if (e == null || e.BarcodeText.Length == 0) return;
            (ReceiptPositionsGrid.SelectedItem as ReceiptPositionViewModel)?.FillAnyEmtyField(e.BarcodeText);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollviewer = (ScrollViewer)sender;
            // Delta is positive when the wheel turns away from the user, so subtracting it moves
            // the view up.
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
