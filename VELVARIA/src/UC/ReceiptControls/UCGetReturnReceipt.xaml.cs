/*
 * Code-behind for a user control that builds its XAML content and then hooks its Loaded event to
 * the handler defined below.
 */
using Newtonsoft.Json;
using VELVARIA.Core;
using VELVARIA.Helpers.CustomControls;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCGetReturnReceipt : UserControl
    {
        public UCGetReturnReceipt()
        {
            InitializeComponent();
            Loaded += UCGetReturnReceipt_Loaded;
        }

        private void UCGetReturnReceipt_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
