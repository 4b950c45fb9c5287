/*
 * Behavior that formats a TextBox as digits laid over a fixed mask, where each character of Mask
 * other than 'X' is a literal kept at its position. On attach it sets the Masking attached
 * properties with a digits-only pattern and listens to TextChanged. Each change truncates overlong
 * text, strips non-digits, re-inserts the literals and writes the result back while the handler is
 * detached, shifting the caret by the length difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.Behaviours
{
    public class DateTimeText : BehaviorBase<TextBox>
    {
        private string mask = String.Empty;

        /// <summary>
        /// Map from position to literal character, rebuilt from Mask each time Mask is set. For
        /// "XX.XX.XXXX" it holds {2: '.', 5: '.'}.
        /// </summary>
        private Dictionary<int, char> maskElements = new();

        public String Mask
        {
            get
            {
                return this.mask;
            }
            set
            {
                this.mask = value;
                SetPositions();
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            base.AssociatedObject.TextChanged += AssociatedObject_TextChanged;
            base.AssociatedObject.SetValue(Masking.OnlyInputProperty, true);
            base.AssociatedObject.SetValue(Masking.MaskProperty, @"^[0-9]*$");
        }

        protected override void OnCleanup()
        {
            base.OnCleanup();

            base.AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
        }

        private void AssociatedObject_TextChanged(object sender, TextChangedEventArgs e)
        {
            var input = base.AssociatedObject.Text;
            if (maskElements.Count == 0 || string.IsNullOrWhiteSpace(input))
                return;

            // Overlong text is cut to the mask's length. Setting Text raises TextChanged again
            // while the handler is still attached, so formatting happens in that second pass.
            if (input.Length > Mask.Length)
            {
                base.AssociatedObject.Text = input.Remove(mask.Length);
                return;
            }



            // Example with mask "XX.XX.XXXX" and text "12032": the digits stay "12032". At
            // position 2 '0' is not '.', so a dot is inserted, giving "12.032". At position 5 '2'
            // is not '.', giving "12.03.2". A literal is only inserted once the text reaches its
            // position.
            input = new String(input.Where(Char.IsDigit).ToArray());

            foreach (KeyValuePair<int, char> pair in maskElements)
            {
                var position = pair.Key;
                var character = pair.Value.ToString();

                if (input.Length >= position + 1 && input.Substring(position, 1) != character)
                {
                    input = input.Insert(position, character);
                }
            }

            if (base.AssociatedObject.Text != input)
            {
                // The caret moves by however many characters were added or removed: a caret at 5
                // with one inserted literal ends at 6, and it is clamped at 0.
                var change = input.Length - base.AssociatedObject.Text.Length;
                var newCaretIndex = base.AssociatedObject.CaretIndex + change;

                // Detaching stops the assignment below from running this handler again on its own
                // output.
                base.AssociatedObject.TextChanged -= AssociatedObject_TextChanged;
                base.AssociatedObject.Text = input;
                base.AssociatedObject.TextChanged += AssociatedObject_TextChanged;

                base.AssociatedObject.CaretIndex = newCaretIndex < 0 ? 0 : newCaretIndex;
            }
        }

        private void SetPositions()
        {
            maskElements.Clear();
            if (String.IsNullOrEmpty(this.Mask))
                return;

            for (int i = 0; i < Mask.Length; i++)
            {
                if (this.Mask[i] != 'X')
                {
                    maskElements.Add(i, this.Mask[i]);
                }
            }
        }
    }
}
