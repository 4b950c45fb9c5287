/*
 * Code-behind for a WPF user control that shows a report, built entirely from its XAML in the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReportControls
{
    /// <summary>
    /// Interaction logic for UCReportToDisplay.xaml
    /// </summary>
    public partial class UCReportToDisplay : UserControl
    {
        public UCReportToDisplay()
        {
            InitializeComponent();
        }
        
    }
}
