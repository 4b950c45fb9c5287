/*
 * Shift state: Closed is 0 and Opened is 1.
 */
namespace VELVARIA.LANLAREL
{
    public enum ShiftState
    {
        Closed = 0,
        Opened
    }
}
