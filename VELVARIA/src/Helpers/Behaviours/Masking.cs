/*
 * Attaches regex checking to a TextBox through two attached properties. Setting Mask subscribes
 * the box to text-input, key-down and paste previews, and clearing it unsubscribes them. Each
 * preview hands its fragment to IsAllowed, which by default splices it into the current text at
 * the selection and matches the result against Mask. A refused fragment is dropped by marking the
 * event handled or by cancelling the paste.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.Helpers.Behaviours
{
    /// <summary>
    /// Attached input mask for a TextBox: typed, pasted and space input is refused when the text
    /// it would give does not match the Mask regex. With OnlyInput set, only the entered fragment
    /// itself is matched, so text set in code (separators and the like) does not block typing.
    /// </summary>
    public static class Masking
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.RegisterAttached(
            "Mask", typeof(string), typeof(Masking), new PropertyMetadata(null, OnMaskChanged));

        /// <summary>
        /// Read at each check rather than when the mask changes, so it can be set before or after
        /// Mask.
        /// </summary>
        public static readonly DependencyProperty OnlyInputProperty = DependencyProperty.RegisterAttached(
            "OnlyInput", typeof(bool), typeof(Masking), new PropertyMetadata(false));

        public static string GetMask(DependencyObject d) => (string)d.GetValue(MaskProperty);

        public static void SetMask(DependencyObject d, string value) => d.SetValue(MaskProperty, value);

        public static bool GetOnlyInput(DependencyObject d) => (bool)d.GetValue(OnlyInputProperty);

        public static void SetOnlyInput(DependencyObject d, bool value) => d.SetValue(OnlyInputProperty, value);

        private static void OnMaskChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                // Removing first keeps a change from one non-empty mask to another from
                // subscribing each handler twice; a null or empty mask leaves none subscribed.
                textBox.PreviewTextInput -= TextBox_PreviewTextInput;
                textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
                DataObject.RemovePastingHandler(textBox, TextBox_Pasting);
                if (!string.IsNullOrEmpty(e.NewValue as string))
                {
                    textBox.PreviewTextInput += TextBox_PreviewTextInput;
                    textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
                    DataObject.AddPastingHandler(textBox, TextBox_Pasting);
                }
            }
        }

        private static bool IsAllowed(TextBox textBox, string input)
        {
            string mask = GetMask(textBox);
            if (string.IsNullOrEmpty(mask))
            {
                return true;
            }
            string text = input;
            if (!GetOnlyInput(textBox))
            {
                // Clamping keeps start within the text and start + length from running past its
                // end.
                int start = System.Math.Min(textBox.SelectionStart, textBox.Text.Length);
                int length = System.Math.Min(textBox.SelectionLength, textBox.Text.Length - start);
                // Text "12-3" with "-" selected (start 2, length 1) and input "4" gives "12" + "4"
                // + "3" = "1243", the text the box would hold.
                text = textBox.Text.Remove(start, length).Insert(start, input);
            }
            // IsMatch accepts a match anywhere in the text, so a mask meant to cover all of it
            // needs ^ and $.
            return Regex.IsMatch(text, mask);
        }

        private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled = true drops the typed characters before the box inserts them.
            e.Handled = !IsAllowed((TextBox)sender, e.Text);
        }

        // A space raises no PreviewTextInput in a TextBox.
        private static void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = !IsAllowed((TextBox)sender, " ");
            }
        }

        private static void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no string form, such as an image, is cancelled outright; otherwise the
            // clipboard text is checked like typed input.
            if (!e.DataObject.GetDataPresent(typeof(string)) || !IsAllowed((TextBox)sender, (string)e.DataObject.GetData(typeof(string))))
            {
                e.CancelCommand();
            }
        }
    }
}
