/*
 * Shift report kinds: Z report or X report.
 */
namespace VELVARIA.Core.Models
{
    public enum ReportType
    {
        ZReport,
        XReport
    }
}
