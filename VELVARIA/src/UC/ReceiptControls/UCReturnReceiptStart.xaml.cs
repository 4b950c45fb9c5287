/*
 * Code-behind for a return receipt start control whose only logic replaces ScrollViewer wheel
 * scrolling.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReturnReceiptStart : UserControl
    {
        public UCReturnReceiptStart()
        {
            InitializeComponent();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var scrollviewer = (ScrollViewer)sender;
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            // Handling the tunnelling event suppresses the bubbling MouseWheel, so default
            // scrolling does not add a second move.
            e.Handled = true;
        }
    }
}
