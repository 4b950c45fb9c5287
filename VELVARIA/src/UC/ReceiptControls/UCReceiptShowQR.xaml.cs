/*
 * Code-behind for a user control whose content and behaviour are defined in its XAML and built by
 * InitializeComponent.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using QRCoder;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Interaction logic for UCReceiptShowQR.xaml
    /// </summary>
    public partial class UCReceiptShowQR : UserControl
    {
        public UCReceiptShowQR()
        {
            InitializeComponent();
        }  
    }
}
