/*
 * Text box whose template supplies an action button and an optional clear button, both found by
 * name once the control loads. The action button asks the SetTextBox callback for a value, keyed
 * by GroupID or else by Name, and ignores clicks that arrive within 500 ms after the previous
 * click finished. The clear button defers to ClearTextBox when it is set and otherwise empties the
 * text and tooltip. ClearTextEnabled shows or hides the clear button.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.CustomControls
{
    public class TextBoxWithButton:TextBox
    {


        private Button internalButton;
        private Button clearTextButton;
        private bool eventBinded = false;

        static TextBoxWithButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBoxWithButton), new FrameworkPropertyMetadata(typeof(TextBoxWithButton)));
        }

        public string GroupID { get; set; }
        /// <summary>
        /// Records when the last handled click finished. It starts at MinValue, whose 500 ms window
        /// has long passed, so the first click is never treated as a repeat.
        /// </summary>
        DateTime dtClickButtonEndTime = DateTime.MinValue;

        public Func<string, string> SetTextBox { get; set; }
        public Func<bool> ClearTextBox { get; set; }

        public static readonly DependencyProperty ClearTextEnabledProperty =
            DependencyProperty.Register("ClearTextEnabled",
            typeof(bool), typeof(TextBoxWithButton),
            new PropertyMetadata(false, OnClearButtonVisibleChanged));

        public bool ClearTextEnabled
        {
            get { return (bool)GetValue(ClearTextEnabledProperty); }
            set { SetValue(ClearTextEnabledProperty, value); }
        }

        /// <summary>
        /// Before Loaded the clear button has not been found, so SetClearVisibleStatus does
        /// nothing; Loaded then applies the initial value itself.
        /// </summary>
        private static void OnClearButtonVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBoxWithButton textBoxWithButton)
            {
                textBoxWithButton.SetClearVisibleStatus();
            }
        }

        public override void OnApplyTemplate()
        {
            this.Loaded += TextBoxWithButton_Loaded;

            base.OnApplyTemplate();
            this.TextChanged += TextBoxWithButton_TextChanged;

            this.Padding = new Thickness(Padding.Left, Padding.Top, 45, Padding.Bottom);
        }

        private void TextBoxWithButton_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                ToolTip = null;
            }
        }

        private void TextBoxWithButton_Loaded(object sender, RoutedEventArgs e)
        {
            internalButton = WPFHelper.GetChildOfType<Button>(this, "CASH_Button");
            clearTextButton = WPFHelper.GetChildOfType<Button>(this, "CASH_Remove_Button");

            if (ClearTextEnabled)
            {
                clearTextButton.Visibility = Visibility.Visible;
                clearTextButton.Click += RemoveButton_Click;
            }

            internalButton.Click += InternalButton_Click;
        }

        private void InternalButton_Click(object sender, RoutedEventArgs e)
        {
            var dt = DateTime.Now;
            // Nothing happens without a callback, without a key, or within 500 ms after the last
            // click ended. With the last end at t, a click at t + 300 ms is dropped and one at t +
            // 600 ms runs.
            if (SetTextBox == null || (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(GroupID))
                || (dt >= dtClickButtonEndTime && dt <= dtClickButtonEndTime.AddMilliseconds(500)))
            {
                return;
            }

            var key = string.IsNullOrEmpty(GroupID) ? Name : GroupID;

            string textResult = SetTextBox(key);

            // In a group the callback fills the fields itself, so only the ungrouped case writes
            // the result here; an empty result means the callback filled the box itself (or
            // nothing was chosen), so the box keeps its text.
            if (string.IsNullOrEmpty(GroupID) && !string.IsNullOrEmpty(textResult))
            {
                Text = textResult;
            }

            // Stamped after the callback returns, so the 500 ms window counts from the end of the
            // callback, however long the callback took.
            dtClickButtonEndTime = DateTime.Now;
        }

        /// <summary>
        /// The bool returned by ClearTextBox is not used; the callback alone decides what is
        /// cleared.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClearTextBox != null)
            {
                ClearTextBox();
            }
            else
            {
                Text = string.Empty;
                ToolTip = null;
            }
        }

        /// <summary>
        /// eventBinded keeps this path from subscribing the clear handler more than once. Hiding
        /// the button leaves the handler attached.
        /// </summary>
        public void SetClearVisibleStatus()
        {
            if (clearTextButton != null)
            {
                clearTextButton.Visibility = ClearTextEnabled ? Visibility.Visible : Visibility.Collapsed;

                if (ClearTextEnabled && !eventBinded)
                {
                    eventBinded = true;
                    clearTextButton.Click += RemoveButton_Click;
                }
            }
        }
    }
}
