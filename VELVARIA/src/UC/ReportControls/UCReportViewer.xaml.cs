using System.Windows.Controls;

namespace VELVARIA.UC.ReportControls
{
    /// <summary>
    /// View of ReportViewerViewModel: a stored shift report with its note, print and XML export.
    /// </summary>
    public partial class UCReportViewer : UserControl
    {
        public UCReportViewer()
        {
            InitializeComponent();
        }
    }
}
