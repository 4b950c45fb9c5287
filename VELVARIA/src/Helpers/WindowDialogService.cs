/*
 * Builds WindowDialog windows with a title and data context and shows them modally; a data context
 * implementing IWindowDialogWatcher is given its window before it is shown.
 */
using VELVARIA.Helpers.MessageBox;
using VELVARIA.Views;
using System.Windows;

namespace VELVARIA.Helpers
{
    public class WindowDialogService : IWindowDialogService
    {
        public bool? ShowDialog(string title, object datacontext)
        {
            Window window = InitWindow(title, datacontext);

            // Blocks until the window closes and returns its DialogResult.
            return window.ShowDialog();
        }

        public bool? ShowDialog(object datacontext)
        {
            // An empty string becomes both title and caption.
            return ShowDialog(string.Empty, datacontext);
        }

        /// <summary>
        /// Builds the same window without showing it, also hiding it from the taskbar and centering
        /// it on its owner, which InitWindow does not do.
        /// </summary>
        public static Window GetDialog(string title, object datacontext)
        {
            WindowDialog window = new WindowDialog();
            window.Title = title;
            window.Caption = title;
            window.DataContext = datacontext;
            if (datacontext is IWindowDialogWatcher)
            {
                (datacontext as IWindowDialogWatcher).SetWindowDialog(window);
            }
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return window;
        }


        private Window InitWindow(string title, object datacontext)
        {
            WindowDialog window = new WindowDialog();
            window.Title = title;
            window.Caption = title;
           
             window.DataContext = datacontext;
            if (datacontext is IWindowDialogWatcher)
            {
                (datacontext as IWindowDialogWatcher).SetWindowDialog(window);
            }


            return window;
        }
    }
}
