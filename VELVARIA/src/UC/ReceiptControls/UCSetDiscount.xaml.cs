/*
 * Code-behind for a discount-setting user control that only builds its XAML content through
 * InitializeComponent.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCSetDiscount : UserControl
    {
        public UCSetDiscount()
        {
            InitializeComponent();
        }
    }
}
