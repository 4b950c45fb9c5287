/*
 * Print document control whose constructor caps its height at the primary screen height minus 200
 * units.
 */
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Common
{
    public partial class UCDocumentForPrint : UserControl
    {
        public UCDocumentForPrint()
        {
            InitializeComponent();
            MaxHeight = SystemParameters.PrimaryScreenHeight - 200;
        }

    }

}
