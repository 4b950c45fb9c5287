/*
 * Holds a messenger setting enum whose only value is None, and a parameterless offline timer
 * delegate.
 */
namespace VELVARIA.LANLAREL
{
    public enum MessangerSettingType
    {
        None = 0
    }

    public delegate void RunOfflineTimer();
}
