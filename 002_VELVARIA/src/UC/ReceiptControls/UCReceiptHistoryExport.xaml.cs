using CsvHelper;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Mappers.Receipt;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomDialogs;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using static VELVARIA.Core.Common;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReceiptHistoryExport : UserControl
    {
        /// <summary>
        /// Builds the receipt history export view from its XAML.
        /// </summary>
        public UCReceiptHistoryExport()
        {
            InitializeComponent();
        }
    }
}
