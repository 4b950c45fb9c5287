using System.Windows.Controls;

namespace VELVARIA.UC.ReportControls
{
    /// <summary>
    /// View of ZReportConfirmViewModel: the Z report to be registered, with confirm and cancel.
    /// </summary>
    public partial class UCZReportConfirm : UserControl
    {
        public UCZReportConfirm()
        {
            InitializeComponent();
        }
    }
}
