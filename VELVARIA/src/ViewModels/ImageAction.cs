/*
 * Two image actions with implicit values, Print as 0 and Storno as 1.
 */
namespace VELVARIA.ViewModels
{
    public enum ImageAction
    {
        Print,
        Storno
    }
}
