/*
 * Three view modes with implicit values: View 0, New 1, Edit 2.
 */
namespace VELVARIA.ViewModels
{
    public enum ViewMode
    {
        View,
        New,
        Edit
    }
}
