/*
 * Static helpers that build a LANLARELMessageBoxWindow, fill in its caption, icon and button
 * texts, show it modally and return the chosen button through its Result. The four overloads that
 * take no owner and only standard MessageBox arguments catch any exception from the custom window,
 * log it and fall back to the system MessageBox with the same arguments. The owner, OK, OK/Cancel,
 * Yes/No and Yes/No/Cancel helpers let exceptions reach the caller. Default captions and OK texts
 * come from App.UVAGA_MESSAGE and App.OK_MESSAGE in some overloads and from literals in others.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VELVARIA.Core.Utils;
using VELVARIA.Helpers.MessageBox;
using System.Windows.Interop;
using System.Diagnostics;


namespace VELVARIA
{
    /// <summary>
    /// Wrappers around LANLARELMessageBoxWindow that supply Ukrainian button captions and default
    /// titles.
    /// </summary>
    public static class LANLARELMessageBox
    {
        /// <summary>
        /// Returns the custom window's Result, or after a logged failure the system box's result;
        /// if the system box also throws, the exception propagates.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            MessageBoxResult res = MessageBoxResult.Cancel;
            try {
                var messageBox = new LANLARELMessageBoxWindow(messageBoxText);
                messageBox.ShowDialog();
                res = messageBox.Result;
            }
            catch (Exception e) {
                Logger.LogException(e);
                res = System.Windows.MessageBox.Show(messageBoxText);
            }
            return res;
        }

        public static void ShowDebugMsg(string messageBoxText, Window owner = null)
        {
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            MessageBoxResult res = MessageBoxResult.Cancel;
            try {
                var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption);

                messageBox.ShowDialog();
                res = messageBox.Result;
            }
            catch(Exception e) {
                Logger.LogException(e);
                res = System.Windows.MessageBox.Show(messageBoxText, caption);
            }
            return res;
        }

        /// <summary>
        /// With no owner window given, the box is attached natively to the process's main window
        /// handle so it stays in front of that window; if the process has no main window, the
        /// handle is zero and the box ends up unowned.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText);
            if (owner != null)
                messageBox.Owner = owner;
            else
            {
                var hwind = new WindowInteropHelper(messageBox);
                hwind.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText,
            string caption)
        {
            // Unlike the overload above, a null owner is assigned as is, so the box then has no
            // owner at all.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption) { Owner = owner };

            messageBox.ShowDialog();
            return messageBox.Result;
        }

        /// <summary>
        /// The fallback passes the same text, caption and button set to the system box, so both
        /// paths offer the same buttons.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button)
        {
            MessageBoxResult res = MessageBoxResult.Cancel;
            try {
                var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, button);

                messageBox.ShowDialog();
                res = messageBox.Result;

            }
            catch(Exception e) {
                Logger.LogException(e);
                res = System.Windows.MessageBox.Show(messageBoxText, caption, button);
            }
            return res;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon)
        {
            MessageBoxResult res = MessageBoxResult.Cancel;
            try {

                var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, button, icon);
                messageBox.ShowDialog();
                res = messageBox.Result;
            }
            catch(Exception e) {
                Logger.LogException(e);
                res = System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
            }
            return res;
        }

        /// <summary>
        /// TimerLeftToAutoOkClick of 0 disables the auto click; the unit is decided by
        /// LANLARELMessageBoxWindow.
        /// </summary>
        public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText, long TimerLeftToAutoOkClick=0)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OK);
            messageBox.OkButtonText = okButtonText;
            messageBox.TimerLeftToAutoOkClick = TimerLeftToAutoOkClick;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        /// <summary>
        /// Uses the window's timer constructor, which takes no caption or button set; only the OK
        /// caption is set here, and the 60000 default is passed straight through.
        /// </summary>
        public static MessageBoxResult ShowOkTimer(string messageBoxText, long TimerLeftToAutoClosing = 60000)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, TimerLeftToAutoClosing);
            messageBox.OkButtonText = "Ок";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        /// <summary>
        /// Passing 0L disables the auto click, so this box waits for the user; the OK caption comes
        /// from App.OK_MESSAGE.
        /// </summary>
        public static MessageBoxResult ShowOK(string messageBoxText, string caption)
        {
            return ShowOK(messageBoxText, caption, App.OK_MESSAGE, 0L);
        }

        /// <summary>
        /// Call chain: ShowOK(text) becomes ShowOK(text, App.UVAGA_MESSAGE), which becomes
        /// ShowOK(text, App.UVAGA_MESSAGE, App.OK_MESSAGE, 0).
        /// </summary>
        public static MessageBoxResult ShowOK(string messageBoxText)
        {
            return ShowOK(messageBoxText, App.UVAGA_MESSAGE);
        }

        public static MessageBoxResult ShowOK(string messageBoxText, string caption, string okButtonText, MessageBoxImage icon)
        {
            // The text, caption and icon constructor takes no button set, so the buttons shown are
            // whatever the window picks for that constructor; only the OK caption is set.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, icon);
            messageBox.OkButtonText = okButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowOK(string messageBoxText, string caption, MessageBoxImage icon)
        {
            return ShowOK(messageBoxText, caption, App.OK_MESSAGE,icon);
        }

        /// <summary>
        /// Same result as ShowOK(text, App.UVAGA_MESSAGE, icon), but built inline instead of
        /// delegating.
        /// </summary>
        public static MessageBoxResult ShowOK(string messageBoxText, MessageBoxImage icon)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, App.UVAGA_MESSAGE,icon);
            messageBox.OkButtonText = App.OK_MESSAGE;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption, string okButtonText, string cancelButtonText)
        {
            // Captions are set after construction and before ShowDialog; once the modal call
            // returns, the window is closed and new captions would have no visible effect.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel);
            messageBox.OkButtonText = okButtonText;
            messageBox.CancelButtonText = cancelButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        /// <summary>
        /// Button captions here are literals rather than App.OK_MESSAGE, so changing that field
        /// does not change OK/Cancel boxes.
        /// </summary>
        public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel);
            messageBox.OkButtonText = "Ок";
            messageBox.CancelButtonText = "Відміна";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowOKCancel(string messageBoxText)
        {
            // The caption is string.Empty rather than App.UVAGA_MESSAGE, so the caption-less
            // OK/Cancel boxes ignore that field.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, string.Empty, MessageBoxButton.OKCancel);
            messageBox.OkButtonText = "Ок";
            messageBox.CancelButtonText = "Відміна";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowOKCancel(string messageBoxText, MessageBoxImage icon)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, string.Empty, MessageBoxButton.OKCancel,icon);
            messageBox.OkButtonText = "Ок";
            messageBox.CancelButtonText = "Відміна";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowOKCancel(string messageBoxText, string caption, string okButtonText, string cancelButtonText, MessageBoxImage icon)
        {
            // The full OK/Cancel form: the caller supplies every caption and the icon.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.OKCancel, icon);
            messageBox.OkButtonText = okButtonText;
            messageBox.CancelButtonText = cancelButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText)
        {
            // The caption-less Yes/No box takes App.UVAGA_MESSAGE as its caption and always shows
            // the question icon.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, App.UVAGA_MESSAGE, MessageBoxButton.YesNo, MessageBoxImage.Question);
            messageBox.YesButtonText = "Так";
            messageBox.NoButtonText = "Ні";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            messageBox.YesButtonText = "Так";
            messageBox.NoButtonText = "Ні";
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, string yesButtonText, string noButtonText)
        {
            // No icon is passed here, unlike the two-argument overload above, which forces the
            // question icon.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo);
            messageBox.YesButtonText = yesButtonText;
            messageBox.NoButtonText = noButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption,
            string yesButtonText, string noButtonText, MessageBoxImage icon)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNo, icon);
            messageBox.YesButtonText = yesButtonText;
            messageBox.NoButtonText = noButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNo(string messageBoxText, string caption, MessageBoxImage icon)
        {
            // Fills in the same Так/Ні captions as the simpler overloads but keeps the caller's
            // icon.
            return ShowYesNo(messageBoxText, caption,"Так", "Ні", icon);
        }

        public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption,
            string yesButtonText, string noButtonText, string cancelButtonText)
        {
            // Every caption is supplied by the caller; there are no Yes/No/Cancel defaults.
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel);
            messageBox.YesButtonText = yesButtonText;
            messageBox.NoButtonText = noButtonText;
            messageBox.CancelButtonText = cancelButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        public static MessageBoxResult ShowYesNoCancel(string messageBoxText, string caption,
            string yesButtonText, string noButtonText, string cancelButtonText, MessageBoxImage icon)
        {
            var messageBox = new LANLARELMessageBoxWindow(messageBoxText, caption, MessageBoxButton.YesNoCancel, icon);
            messageBox.YesButtonText = yesButtonText;
            messageBox.NoButtonText = noButtonText;
            messageBox.CancelButtonText = cancelButtonText;
            messageBox.ShowDialog();
            return messageBox.Result;
        }
    }
}
