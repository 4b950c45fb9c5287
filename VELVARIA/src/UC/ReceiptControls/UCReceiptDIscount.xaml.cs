/*
 * Code-behind for a discount user control that only builds its XAML content through
 * InitializeComponent.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.Core;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReceiptDIscount : UserControl
    {
        public UCReceiptDIscount()
        {
            InitializeComponent();
        }
    }
}
