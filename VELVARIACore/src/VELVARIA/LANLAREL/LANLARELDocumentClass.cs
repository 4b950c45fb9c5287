/*
 * Document class: Check is 0 and ZRep follows implicitly as 1.
 */
namespace VELVARIA.LANLAREL
{
    public enum LANLARELDocumentClass
    {
        Check = 0,
        ZRep
    }
}
