/*
 * Client-side result codes: success or absent data.
 */
namespace VELVARIA.LANLAREL
{
    public enum ClientErrorCode
    {
        Ok                      = 0,
        DataAbsent              = 1
    }
}
