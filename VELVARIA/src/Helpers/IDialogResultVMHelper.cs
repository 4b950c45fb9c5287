/*
 * Lets a view model ask its dialog to close by raising RequestCloseDialog with the arguments.
 */
using System;

namespace VELVARIA.Helpers
{
    public interface IDialogResultVMHelper
    {
        event EventHandler<RequestCloseDialogEventArgs> RequestCloseDialog;
    }
}
