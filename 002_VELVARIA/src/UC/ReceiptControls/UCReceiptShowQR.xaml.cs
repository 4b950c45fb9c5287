using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomDialogs;
using VELVARIA.UC.ReceiptControls.Exceptions;
using VELVARIA.Windows;
using QRCoder;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using static VELVARIA.Core.Common;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Interaction logic for UCReceiptShowQR.xaml
    /// </summary>
    public partial class UCReceiptShowQR : UserControl
    {
        /// <summary>
        /// Builds the QR display view from its XAML; this code-behind adds no state of its own.
        /// </summary>
        public UCReceiptShowQR()
        {
            InitializeComponent();
        }  
    }
}
