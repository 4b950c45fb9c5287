/*
 * Internal contract with two members: one accepting a WindowDialog, one parameterless
 * DialogClosing call.
 */
namespace VELVARIA.Helpers.MessageBox
{
    internal interface IWindowDialogWatcher
    {
        void SetWindowDialog(VELVARIA.Views.WindowDialog wd);
        void DialogClosing();
    }
}
