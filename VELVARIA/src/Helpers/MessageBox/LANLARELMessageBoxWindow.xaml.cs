/*
 * Shows a custom WPF message dialog whose outcome is read from Result after it closes. Each
 * constructor loads the XAML, tries to attach the dialog to an owner window, fills message and
 * caption and picks which buttons are visible. The OK, Cancel, Yes and No buttons, the close
 * button and the Escape key each store a MessageBoxResult and close the window. If
 * TimerLeftToAutoOkClick is above zero, a countdown started on Loaded shows the remaining time on
 * the timer button and then closes with OK. ShowDialog returns true without showing anything when
 * MainData.NoInterfaceMode is set and no input box is requested.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace VELVARIA.Helpers.MessageBox
{
    /// <summary>
    /// -- параметры
    /// Message = текст сообщения
    /// Caption = заголовок
    /// Button = кнопки ОКСancel, YesNo etc
    /// TimerLeftToAutoOkClick = время закрытия по тайм-ауту, в мсек, если 0, то все будет по обычному и без таймаута
    /// Image - в нынешней версии ничего не меняет
    /// </summary>
    internal partial class LANLARELMessageBoxWindow : Window
    {

        /// <summary>
        /// Время выключения в случае бездействия
        /// </summary>
        public double TimerLeftToAutoOkClick { get; set; }
        /// <summary>
        /// Keeps the window title and the caption text block in step; reading returns the title.
        /// </summary>
        internal new string Caption {
            get { return Title; }
            set {
                Title = value;
                CaptionMessage.Text = value;
            }
        }

        internal string Message
        {
            get { return TextBlock_Message.Text; }
            set { TextBlock_Message.Text = value; }
        }

        /// <summary>
        /// The button text setters pass the text through TryAddKeyboardAccellerator, which adds a
        /// leading underscore unless the text already contains one. OK becomes _OK, so its first
        /// letter acts as the access key. The getters return the text with that underscore.
        /// </summary>
        internal string OkButtonText
        {
            get { return Label_Ok.Content.ToString(); }
            set { Label_Ok.Content = value.TryAddKeyboardAccellerator(); }
        }
        /// <summary>
        /// Shown on the auto-OK button and rewritten on every countdown tick, so the remaining-time
        /// text also gets the underscore prefix.
        /// </summary>
        internal string TimerText
        {
            get { return ButtonOK_With_timer.Content.ToString(); }
            set { ButtonOK_With_timer.Content = value.TryAddKeyboardAccellerator(); }
        }
        internal string CancelButtonText
        {
            get { return Label_Cancel.Content.ToString(); }
            set { Label_Cancel.Content = value.TryAddKeyboardAccellerator(); }
        }
        internal string YesButtonText
        {
            get { return Label_Yes.Content.ToString(); }
            set { Label_Yes.Content = value.TryAddKeyboardAccellerator(); }
        }
        internal string NoButtonText
        {
            get { return Label_No.Content.ToString(); }
            set { Label_No.Content = value.TryAddKeyboardAccellerator(); }
        }

        /// <summary>
        /// Stays at MessageBoxResult.None when the window closes without passing through one of the
        /// handlers below. It also stays at None when ShowDialog skips the window in no-interface
        /// mode.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        #region FindOwner


        /// <summary>
        /// Created in Window_Loaded only when TimerLeftToAutoOkClick is positive; otherwise it
        /// stays null.
        /// </summary>
        private VELVARIA.Timers.CountDownTimer countDown;
        //The reason this method returns a bool value is to help track things when debugging.
        private bool FindOwner()
        {
            bool ret = false;

            // Runs only while no owner is set and an Application exists. The candidate is the last
            // visible window in Application.Windows whose type name does not contain Microsoft,
            // and the dialog never becomes its own owner.
            if (Owner == null &&
                Application.Current != null &&
                Application.Current.Windows != null)
            {
                // Get all the open windows for the Application.

                var windows = Application.Current?.Windows?.OfType<Window>();
                if (windows != null)
                {
                    var dlg = windows.Where(x => x.GetType().ToString().Contains("Microsoft") == false && x.IsVisible).LastOrDefault();

                    if (dlg != null && dlg != this)
                    {
                        Owner = dlg;
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Attaches an owner. Any exception is swallowed, and the dialog then opens without one.
        /// The return value is true only when the dispatcher branch found an owner, because the
        /// direct branch discards FindOwner's result.
        /// </summary>
        private bool FindAndSetOwnerIfOwnerNull()
        {
            bool ret = false;

            try
            {
                if (Application.Current != null)
                {
                    // When the application's dispatcher thread is STA, FindOwner is called
                    // directly on the current thread. Otherwise the search is marshalled to the
                    // dispatcher at Background priority, and Invoke waits for it to finish.
                    if (Application.Current.Dispatcher?.Thread?.GetApartmentState() == ApartmentState.STA)
                    {
                        FindOwner();
                    }
                    else
                    {
                        Application.Current.Dispatcher?.Invoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            ret = FindOwner();
                        }));
                    }

                }
                else
                {
                    // Without a WPF Application, the owner is set at the Win32 level to the main
                    // window handle of the current process.
                    if (Owner == null)
                    {
                        WindowInteropHelper helper = new WindowInteropHelper(this);
                        helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    }

                }
            }
            catch (Exception)
            {
            }


            return ret;
        }
        #endregion
        internal LANLARELMessageBoxWindow(string message)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            DisplayImage(MessageBoxImage.Asterisk);
            DisplayButtons(MessageBoxButton.OK);
        }

        internal LANLARELMessageBoxWindow(string message, string caption)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            Caption = caption;
            DisplayImage(MessageBoxImage.Asterisk);
            DisplayButtons(MessageBoxButton.OK);
        }

        internal LANLARELMessageBoxWindow(string message, string caption, MessageBoxButton button)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            Caption = caption;
            DisplayImage(MessageBoxImage.Asterisk);
            DisplayButtons(button);
        }

        /// <summary>
        /// TimerLeftToAutoOkClick is assigned before DisplayButtons because that method reads it to
        /// choose between the plain OK button and the timer button. Setting the property after
        /// construction still starts the countdown on Loaded, but it does not change which buttons
        /// were made visible.
        /// </summary>
        internal LANLARELMessageBoxWindow(string message, long timer = 0)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            Caption = "";
            DisplayImage(MessageBoxImage.Asterisk);
            TimerLeftToAutoOkClick = timer;
            DisplayButtons(MessageBoxButton.OK);
        }
        internal LANLARELMessageBoxWindow(string message, string caption, MessageBoxImage image)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            Caption = caption;
            DisplayImage(image);
            DisplayButtons(MessageBoxButton.OK);
        }

        internal LANLARELMessageBoxWindow(string message, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            Message = message;
            Caption = caption;
            DisplayButtons(button);
            DisplayImage(image);
        }


        /// <summary>
        /// Sets visibility and initial focus for each button set. The default branch handles OK and
        /// any other value, and only that branch can show ButtonOK_With_timer. Hidden, unlike
        /// Collapsed, keeps a button's layout space, so the visible buttons do not shift.
        /// </summary>
        private void DisplayButtons(MessageBoxButton button)
        {
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    Button_OK.Visibility = Visibility.Visible;
                    Button_OK.Focus();
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_Yes.Visibility = Visibility.Hidden;
                    Button_No.Visibility = Visibility.Hidden;
                    break;
                case MessageBoxButton.YesNo:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_Yes.Focus();
                    Button_No.Visibility = Visibility.Visible;
                    Button_OK.Visibility = Visibility.Hidden;
                    Button_Cancel.Visibility = Visibility.Hidden;
                    break;
                case MessageBoxButton.YesNoCancel:
                    Button_Yes.Visibility = Visibility.Visible;
                    Button_Yes.Focus();
                    Button_No.Visibility = Visibility.Visible;
                    Button_Cancel.Visibility = Visibility.Visible;
                    Button_OK.Visibility = Visibility.Hidden;
                    break;
                default:
                    if (TimerLeftToAutoOkClick == 0)
                    {
                        Button_OK.Visibility = Visibility.Visible;
                        Button_OK.Focus();
                    }
                    else
                    {
                        Button_OK.Visibility = Visibility.Hidden;
                        ButtonOK_With_timer.Visibility = Visibility.Visible;
                        ButtonOK_With_timer.Focus();
                    }
                    Button_Yes.Visibility = Visibility.Hidden;
                    Button_No.Visibility = Visibility.Hidden;
                    Button_Cancel.Visibility = Visibility.Hidden;
                    break;
            }
        }

        private void DisplayImage(MessageBoxImage image)
        {
        }
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void Button_Yes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }
        private void Button_No_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        /// <summary>
        /// The title-bar close button counts as Cancel, the same result as the Cancel button and
        /// Escape.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// DragMove throws when the left button is no longer pressed. The exception is discarded,
        /// so such a click does nothing.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); }
            catch (System.Exception) { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = MessageBoxResult.Cancel;
                this.Close();
            }
        }


        private bool showInputTextBox = false;

        /// <summary>
        /// Collapsed removes the input box from the layout entirely when it is not wanted. Turning
        /// it on also makes ShowDialog show the window in no-interface mode.
        /// </summary>
        public bool ShowInputTextBox
        {
            get { return showInputTextBox; }
            set
            {
                showInputTextBox = value;
                TextBox_Input.Visibility = (showInputTextBox) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns null only when the text box has not been created.
        /// </summary>
        public string GetInputText()
        {
            return this.TextBox_Input?.Text;
        }


        /// <summary>
        /// Hides Window.ShowDialog with new, so the no-interface check applies only when the call
        /// is made through a LANLARELMessageBoxWindow reference; a call through a Window reference
        /// always shows the dialog. When the window is skipped, this returns true and leaves Result
        /// unchanged.
        /// </summary>
        public new bool? ShowDialog()
        {
            if (!MainData.NoInterfaceMode || ShowInputTextBox)
            {
                return base.ShowDialog();
            }

            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //  если мы назначили в виджете конкретное время ожидания в мсек
            //таймер начинает тикать сразу в момент появления окна,
            if (TimerLeftToAutoOkClick > 0)
            {
                // The countdown starts when the window finishes loading, not at construction, and
                // lasts TimerLeftToAutoOkClick milliseconds.
                countDown = new VELVARIA.Timers.CountDownTimer(TimeSpan.FromMilliseconds(TimerLeftToAutoOkClick), 100);
                countDown.TimeChanged += CountDown_TimeChanged;
                countDown.CountDownFinished += CountDown_Finished;
                countDown.Start();
            }
        }

        /// <summary>
        /// Expiry gives the same Result as pressing OK.
        /// </summary>
        private void CountDown_Finished()
        {

            Result = MessageBoxResult.OK;
            this.Close();

        }

        private void CountDown_TimeChanged()
        {
            this.TimerText = this.countDown.TimeLeftSecStr;

        }
    }
}
