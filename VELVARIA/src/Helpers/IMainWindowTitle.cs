/*
 * Gives a view model a read-only title string for the main window.
 */
namespace VELVARIA.Helpers
{
    public interface IMainWindowTitle
    {
        string WindowTitle { get; }
    }
}
