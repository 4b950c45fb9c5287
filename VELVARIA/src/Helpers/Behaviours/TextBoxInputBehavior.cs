/*
 * Filters what a user can type, paste or enter as a space into a TextBox, according to InputMode,
 * by validating the text that would result rather than the single keystroke. In DecimalInput mode,
 * attaching also turns on select-on-focus and rebinds Text through a StringToDecimalConverter,
 * whose DecimalsFormat and UserInteraction values are kept in step. Each preview handler saves the
 * current text as the last valid value when RestoreLastValidValue is set; losing focus can put it
 * back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using VELVARIA.Helpers.ValueConverters;

namespace VELVARIA.Helpers.Behaviours
{
    public class TextBoxInputBehavior : BehaviorBase<TextBox>
    {
        public enum TextBoxInputMode
        {
            None,
            DecimalInput,
            DigitInput,
            LetterInput
        }

        /// <summary>
        /// Maximum digits before the decimal separator in DecimalInput mode; 7 by default.
        /// </summary>
        public static readonly DependencyProperty NumberOfIntegersProperty = DependencyProperty.Register(
            "NumberOfIntegers",
            typeof(int),
            typeof(TextBoxInputBehavior),
            new PropertyMetadata(7));

        /// <summary>
        /// Maximum digits after the separator; 2 by default, and 0 rejects any separator.
        /// </summary>
        public static readonly DependencyProperty NumberOfDecimalsProperty = DependencyProperty.Register(
            "NumberOfDecimals",
            typeof(int),
            typeof(TextBoxInputBehavior),
            new FrameworkPropertyMetadata(2, new PropertyChangedCallback(NumberOfDecimalsChanged)));

        bool userInteraction = false;
        StringToDecimalConverter? converter = null;
        string? lastValidVal = null;
        /// <summary>
        /// OnAttached reads this once to decide on rebinding, so it must be set before attaching;
        /// later changes affect only filtering.
        /// </summary>
        TextBoxInputMode inputMode = TextBoxInputMode.None;
        /// <summary>
        /// In DecimalInput mode this is replaced by the original binding's trigger; if that trigger
        /// is Default, neither the PropertyChanged nor the LostFocus branches below run.
        /// </summary>
        UpdateSourceTrigger updateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

        public TextBoxInputMode InputMode
        {
            get => inputMode;
            set => inputMode = value;
        }

        /// <summary>
        /// Pushes FinalNumberOfDecimals, so while NumberOfDecimalsFormat is set the converter's
        /// format does not change here.
        /// </summary>
        static void NumberOfDecimalsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBoxInputBehavior behavior = (TextBoxInputBehavior)d;
            if (behavior.converter != null)
                behavior.converter.DecimalsFormat = behavior.FinalNumberOfDecimals;
        }

        /// <summary>
        /// If this property is true, then the input element will restore it's last valid val if > user leaves the control nand the value is invalid.
        /// </summary>
        public bool RestoreLastValidValue { get; set; } = false;

        /// <summary>
        /// Overrides NumberOfDecimals for the converter's format only; CheckIsDecimal still limits
        /// input to NumberOfDecimals.
        /// </summary>
        public int? NumberOfDecimalsFormat { get; set; } = null;

        /// <summary>
        /// Anzahlt der möglichen Vorkommastellen.
        /// </summary>
        public int NumberOfIntegers
        {
            get => (int)GetValue(NumberOfIntegersProperty);
            set => SetValue(NumberOfIntegersProperty, value);
        }

        /// <summary>
        /// Anzahlt der möglichen Nachkommastellen.
        /// </summary>
        public int NumberOfDecimals
        {
            get => (int)GetValue(NumberOfDecimalsProperty);
            set => SetValue(NumberOfDecimalsProperty, value);
        }

        bool UserInteraction
        {
            get => userInteraction;
            set
            {
                userInteraction = value;
                if (converter != null)
                    converter.UserInteraction = value;
            }
        }

        /// <summary>
        /// Example: NumberOfDecimalsFormat 4 and NumberOfDecimals 2 give 4, so the converter
        /// formats four places while typing stays limited to two.
        /// </summary>
        int FinalNumberOfDecimals
        {
            get => NumberOfDecimalsFormat.HasValue ? NumberOfDecimalsFormat.Value : NumberOfDecimals;
        }

        /// <summary>
        /// False when Text has no binding expression, so saving then always stores the text.
        /// </summary>
        bool HasError => BindingOperations.GetBindingExpression(AssociatedObject, TextBox.TextProperty) is BindingExpression expression && expression.HasError;

        protected override void OnAttached()
        {
            base.OnAttached();
            if (inputMode == TextBoxInputMode.DecimalInput)
                AssociatedObject.SetValue(TextBoxExtension.SelectOnFocusProperty, true);

            if (inputMode == TextBoxInputMode.DecimalInput)
            {
                // Requires Text to be bound already; the copy keeps only Path, Mode and
                // UpdateSourceTrigger, so Source, ElementName, RelativeSource and validation
                // settings are not carried over.
                Binding binding = BindingOperations.GetBinding(AssociatedObject, TextBox.TextProperty);
                var newBinding = new Binding(binding.Path.Path) { Mode = binding.Mode, UpdateSourceTrigger = binding.UpdateSourceTrigger };
                var converter = new StringToDecimalConverter() { DecimalsFormat = FinalNumberOfDecimals };
                this.converter = converter;
                updateSourceTrigger = newBinding.UpdateSourceTrigger;
                newBinding.Converter = converter;
                BindingOperations.SetBinding(AssociatedObject, TextBox.TextProperty, newBinding);
            }

            AssociatedObject.PreviewTextInput += AssociatedObjectPreviewTextInput;
            AssociatedObject.PreviewKeyDown += AssociatedObjectPreviewKeyDown;
            AssociatedObject.GotKeyboardFocus += AssociatedObject_GotKeyboardFocus;
            AssociatedObject.LostKeyboardFocus += AssociatedObject_LostKeyboardFocus;
            DataObject.AddPastingHandler(AssociatedObject, Pasting);
        }

        /// <summary>
        /// Focus counts as user interaction only with a PropertyChanged trigger; otherwise the edit
        /// handlers set the flag.
        /// </summary>
        void AssociatedObject_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (updateSourceTrigger == UpdateSourceTrigger.PropertyChanged)
                UserInteraction = true;
        }

        protected override void OnCleanup()
        {
            base.OnCleanup();
            AssociatedObject.PreviewTextInput -= AssociatedObjectPreviewTextInput;
            AssociatedObject.PreviewKeyDown -= AssociatedObjectPreviewKeyDown;
            AssociatedObject.GotKeyboardFocus -= AssociatedObject_GotKeyboardFocus;
            AssociatedObject.LostKeyboardFocus -= AssociatedObject_LostKeyboardFocus;
            DataObject.RemovePastingHandler(AssociatedObject, Pasting);
            converter = null;
        }

        void AssociatedObject_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Cleared first so the converter already has UserInteraction false when UpdateTarget
            // below runs.
            UserInteraction = false;
            if (RestoreLastValidValue && HasError)
                AssociatedObject.Text = this.lastValidVal;
            if (updateSourceTrigger == UpdateSourceTrigger.PropertyChanged)
                UpdateTarget();
        }

        void UpdateTarget()
        {
            BindingExpression expression = BindingOperations.GetBindingExpression(AssociatedObject, TextBox.TextProperty);
            expression?.UpdateTarget();
        }

        void UpdateSource()
        {
            BindingExpression expression = BindingOperations.GetBindingExpression(AssociatedObject, TextBox.TextProperty);
            expression?.UpdateSource();
        }

        void Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // String data is checked as the full text the paste would produce, not the clipboard
            // text alone; other data is refused.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string input = (string)e.DataObject.GetData(typeof(string));

                if (!IsValidInput(GetText(input)))
                {
                    e.CancelCommand();
                }
                else
                {
                    UserInteraction = true;
                }
            }
            else
            {
                e.CancelCommand();
            }

            // Runs before the paste lands, so it saves the text as it stood beforehand, even if
            // the paste was cancelled.
            BeforeAcceptInput();
        }

        void AssociatedObjectPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is checked here because TextBox does not raise PreviewTextInput for it.
            if (e.Key == Key.Space)
            {
                if (!IsValidInput(GetText(" ")))
                {
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                // Clearing focus raises the LostKeyboardFocus handler; Escape is treated the same
                // as Return.
                Keyboard.ClearFocus();
                // With a LostFocus trigger the source is pushed explicitly, then read back so Text
                // shows the converted value.
                if (updateSourceTrigger == UpdateSourceTrigger.LostFocus)
                {
                    UpdateSource();
                    UpdateTarget();
                }
            }
            else if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // Deletions are never validated, so they can leave text such as an empty string
                // that CheckIsDecimal would reject.
                UserInteraction = true;
            }

            BeforeAcceptInput();
        }

        void AssociatedObjectPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!IsValidInput(GetText(e.Text)))
            {
                e.Handled = true;
            }
            else
            {
                UserInteraction = true;
            }
            BeforeAcceptInput();
        }

        /// <summary>
        /// Removes the selection, then inserts at the caret, clamping both to the current length.
        /// Example: Text "1234", selection start 1, length 2, caret 1, input "9" gives "14", then
        /// "194".
        /// </summary>
        string GetText(string input)
        {
            TextBox textBox = AssociatedObject;

            int selectionStart = textBox.SelectionStart;
            if (textBox.Text.Length < selectionStart)
                selectionStart = textBox.Text.Length;
            int selectionLength = textBox.SelectionLength;
            if (textBox.Text.Length < selectionStart + selectionLength)
                selectionLength = textBox.Text.Length - selectionStart;
            string realtext = textBox.Text.Remove(selectionStart, selectionLength);

            int caretIndex = textBox.CaretIndex;
            if (realtext.Length < caretIndex)
                caretIndex = realtext.Length;
            return realtext.Insert(caretIndex, input);
        }

        void BeforeAcceptInput()
        {
            SaveLastEnteredValue();
        }

        bool IsValidInput(string input)
        {
            switch (InputMode)
            {
                case TextBoxInputMode.None:
                    return true;
                case TextBoxInputMode.DigitInput:
                    return CheckIsDigit(input);
                case TextBoxInputMode.DecimalInput:
                    return CheckIsDecimal(input);
                case TextBoxInputMode.LetterInput:
                    return CheckIsLetters(input);
                default:
                    throw new ArgumentException("Unknown TextBoxInputMode");
            }
        }

        bool CheckIsDigit(string wert)
        {
            // An empty string passes, and Char.IsDigit accepts any Unicode decimal digit, not only
            // 0 to 9.
            return wert.ToCharArray().All(Char.IsDigit);
        }

        bool CheckIsLetters(string wert)
        {
            return wert.ToCharArray().All(Char.IsLetter);
        }

        bool CheckIsDecimal(string input)
        {
            // char.Parse throws if the culture's separator is not exactly one character.
            var separator = char.Parse(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            var splitCount = input.ToCharArray().Count(x => x == separator);
            var containsSeperator = splitCount == 1;
            if (splitCount > 1)
                return false;
            if (splitCount == 1 && this.NumberOfDecimals == 0)
                return false;

            Decimal val;
            // AllowDecimalPoint alone rejects signs, spaces and group separators, as well as the
            // empty string.
            if (!Decimal.TryParse(input, System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out val))
                return false;

            var indexOfComma = input.IndexOf(separator);
            // Example with separator ',', 7 integers and 2 decimals: "123,456" gives index 3,
            // lengthOfComma 3 and 7 - 4 = 3 decimals, so it fails; "12345678" gives lengthOfComma
            // 8 and fails.
            var lengthOfComma = containsSeperator ? input.IndexOf(separator) : input.Length;
            var lengthOfDecimals = (containsSeperator ? (input.Length - (indexOfComma + 1)) : 0);

            if (lengthOfDecimals > this.NumberOfDecimals)
                return false;
            if (lengthOfComma > this.NumberOfIntegers)
                return false;
            return true;
        }

        void SaveLastEnteredValue()
        {
            // Saves nothing unless restoring is enabled, and keeps the old value while the binding
            // reports an error.
            if (!RestoreLastValidValue)
                return;
            if (!HasError)
                this.lastValidVal = AssociatedObject.Text;
        }
    }
}
