/*
 * Code-behind for the return-receipt operation control; beyond loading its XAML layout it has an
 * empty Loaded handler.
 */
using VELVARIA.Core.Infrastructure;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Логика взаимодействия для UCReturnReceiptOperation.xaml
    /// </summary>
    public partial class UCReturnReceiptOperation : UserControl
    {
        public UCReturnReceiptOperation()
        {
            InitializeComponent();
        }
               
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
