/*
 * Chooses either all Z reports or one specific report.
 */
namespace VELVARIA.Core.Models
{
    public enum ZReportFilterType
    {
        AllZReports,
        Specific
    }
}
