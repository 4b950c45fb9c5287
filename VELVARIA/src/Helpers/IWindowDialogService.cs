/*
 * Shows a dialog bound to a data context, with or without a title, and returns its nullable
 * result.
 */
namespace VELVARIA.Helpers
{
    public interface IWindowDialogService
    {
        bool? ShowDialog(string title, object datacontext);
        bool? ShowDialog(object datacontext);
    }
}
