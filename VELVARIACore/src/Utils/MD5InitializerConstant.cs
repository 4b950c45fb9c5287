/*
 * The four MD5 initial state words, stored as uint enum values.
 */
namespace VELVARIA.Core.Utils
{
    // Предопределенные константы алгоритма
    public enum MD5InitializerConstant : uint
    {
        A = 0x67452301,
        B = 0xefcdab89,
        C = 0x98badcfe,
        D = 0x10325476
    };
}
