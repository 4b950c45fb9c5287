/*
 * A confirmation dialog model that wraps the given Z report in a read-only ReportViewModel,
 * created once.
 */
using VELVARIA.Core.Models;

namespace VELVARIA.ViewModels
{
    public class ZReportConfirmViewModel : DialogViewModelBase
    {
        public ZReportConfirmViewModel(Report Report)
        {
            ZReport = new ReportViewModel(Report);
        }

        public ReportViewModel ZReport { get; }
    }

}
