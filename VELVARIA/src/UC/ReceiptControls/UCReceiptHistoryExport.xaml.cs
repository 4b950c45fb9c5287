/*
 * Code-behind for a receipt history export user control that only builds its XAML content through
 * InitializeComponent.
 */
using CsvHelper;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReceiptHistoryExport : UserControl
    {
        public UCReceiptHistoryExport()
        {
            InitializeComponent();
        }
    }
}
