using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace VELVARIA.Helpers.CustomControls
{
    /// <summary>
    /// Popup whose window is not topmost: WPF opens every popup above all windows, so an open popup
    /// would stay over other programs after switching to them. This one is placed just above its
    /// own program's windows instead.
    /// </summary>
    public class PopupNonTopmost : Popup
    {
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (Child == null)
                return;
            if (PresentationSource.FromVisual(Child) is HwndSource source && source.Handle != IntPtr.Zero)
            {
                SetWindowPos(source.Handle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    }
}
