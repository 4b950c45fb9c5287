/*
 * Reports the height a printable element actually takes, as a double.
 */
namespace VELVARIA.Helpers
{
    public interface IPrintable
    {
        double ActualPrintableHeight { get; }
    }
}
