/*
 * Pairs two sliders from its template with one text box each, one pair for the left value and one
 * for the right. Typing digits into a box clamps them to that side's max property and moves the
 * slider, and moving a slider stores its rounded value in LeftChangeSliderValue or
 * RightChangeSliderValue. OnApplyTemplate must run first because it fetches the parts. Only after
 * that can SliderWidth split the spare width between the two sliders, and only then can the Loaded
 * handler push preset values into them.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.CustomControls
{
    public class CustomHorisontalSlider : Control
    {
        Slider leftSlider;
        Slider rightSlider;
        TextBox rightTexBox;
        TextBox leftTextBox;
        /// <summary>
        /// Subtracted from SliderWidth before the remainder is halved. A SliderWidth below this
        /// value gives each slider a negative Width, which WPF rejects with an exception.
        /// </summary>
        private const double width = 102;
        private const string msgError = "Не корректно задано значення відступу";
        /// <summary>
        /// Accepts strings made only of ASCII digits, and also the empty string. Minus signs,
        /// spaces and decimal points are refused before any conversion.
        /// </summary>
        private System.Text.RegularExpressions.Regex rgx;
        /// <summary>
        /// Registered with null metadata, so this property and the other properties without
        /// metadata default to 0.
        /// </summary>
        public static readonly DependencyProperty SliderLeftValue =
              DependencyProperty.Register("LeftSliderMaxValue", typeof(double), typeof(CustomHorisontalSlider), null);
        public static readonly DependencyProperty SliderWidthValue =
         DependencyProperty.Register("SliderWidth", typeof(double), typeof(CustomHorisontalSlider), new PropertyMetadata(0.0, OnActualWidthChanged));
        public static readonly DependencyProperty SliderRightValue =
              DependencyProperty.Register("RightSliderMaxValue", typeof(double), typeof(CustomHorisontalSlider), null);
        public static readonly DependencyProperty SliderLeftChangeValue =
            DependencyProperty.Register("LeftChangeSliderValue", typeof(int), typeof(CustomHorisontalSlider), null);
        public static readonly DependencyProperty SliderRighCnangetValue =
           DependencyProperty.Register("RightChangeSliderValue", typeof(int), typeof(CustomHorisontalSlider), null);

        static CustomHorisontalSlider()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomHorisontalSlider), new FrameworkPropertyMetadata(typeof(CustomHorisontalSlider)));
        }
        public override void OnApplyTemplate()
        {
            rgx = new System.Text.RegularExpressions.Regex("^[0-9]*$");
            this.Loaded += CustomHorisontalSlider_Loaded;
            LoadingElements();
            // A SliderWidth of 0 is the default and leaves the template's own slider widths. Any
            // other value may have been set before the sliders existed, so the split is applied
            // here. The callback reads only SliderWidth, so empty event args are enough.
            if (SliderWidth != 0)
            {
                OnActualWidthChanged(this, new DependencyPropertyChangedEventArgs());
            }
        }

        private void CustomHorisontalSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // A stored value of 0 is skipped, so the slider keeps the value the template gave it.
            // Assigning the slider's Value raises ValueChanged, which writes the rounded value
            // back into the same property.
            if (LeftChangeSliderValue != 0)
            {
                leftSlider.Value = LeftChangeSliderValue;
            }
            if (RightChangeSliderValue != 0)
            {
                rightSlider.Value = RightChangeSliderValue;
            }
        }

        public double LeftSliderMaxValue
        {
            get => (double)GetValue(SliderLeftValue);
            set => SetValue(SliderLeftValue, value);
        }
        public double SliderWidth
        {
            get => (double)GetValue(SliderWidthValue);
            set => SetValue(SliderWidthValue, value);
        }
        public double RightSliderMaxValue
        {
            get => (double)GetValue(SliderRightValue);
            set => SetValue(SliderRightValue, value);
        }
        public int LeftChangeSliderValue
        {
            get => (int)GetValue(SliderLeftChangeValue);
            set => SetValue(SliderLeftChangeValue, value);
        }
        public int RightChangeSliderValue
        {
            get => (int)GetValue(SliderRighCnangetValue);
            set => SetValue(SliderRighCnangetValue, value);
        }
        private static void OnActualWidthChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var horisontalSlider = (CustomHorisontalSlider)depObj;
            // Example: SliderWidth 502 gives each slider (502 - 102) / 2 = 200. The sliders are
            // fetched in OnApplyTemplate, so a width set before the template is applied is
            // applied there instead.
            if (horisontalSlider.leftSlider == null || horisontalSlider.rightSlider == null)
            {
                return;
            }
            horisontalSlider.leftSlider.Width =(horisontalSlider.SliderWidth - width)/2;
            horisontalSlider.rightSlider.Width=(horisontalSlider.SliderWidth - width) / 2;
        }

        private void LoadingElements()
        {
            // Each part is fetched with an as cast and used at once. The template must therefore
            // contain LeftTextBox, LeftSlider, RightTextBox and RightSlider of these types, or the
            // subscription line throws NullReferenceException.
            leftTextBox = Template.FindName("LeftTextBox", this) as TextBox;
            leftTextBox.TextChanged += LeftTextBox_TextChanged;
            leftSlider = Template.FindName("LeftSlider", this) as Slider;
            leftSlider.ValueChanged += LeftSlider_ValueChanged;
            rightTexBox = Template.FindName("RightTextBox", this) as TextBox;
            rightTexBox.TextChanged += RightTexBox_TextChanged;
            rightSlider = Template.FindName("RightSlider", this) as Slider;
            rightSlider.ValueChanged += RightSlider_ValueChanged;

        }

        private void RightTexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var element = sender as TextBox;
            SetChangedValueToElement(element, rightTexBox, rightSlider, RightSliderMaxValue);
        }

        private void LeftTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var element = sender as TextBox;
            SetChangedValueToElement(element, leftTextBox, leftSlider, LeftSliderMaxValue);
        }
        /// <summary>
        /// Parses the box text, clamps it to the range 0 to maxValue and moves the slider. Example
        /// with maxValue 40: "55" becomes 40, and the box text is rewritten to "40", which raises
        /// TextChanged once more and passes through unchanged. An empty box matches the regex, but
        /// Convert.ToInt32 then throws FormatException. A digit string beyond the int range throws
        /// OverflowException. Both end in the catch.
        /// </summary>
        private void SetChangedValueToElement(TextBox element,TextBox textBox,Slider slider,double maxValue)
        {
            try
            {
                if (!rgx.IsMatch(element.Text))
                {
                    throw new Exception();
                }
                 double  result = Convert.ToInt32(element.Text);
                 
                if (result > maxValue)
                {
                    result = maxValue;
                    textBox.Text = result.ToString();
                }
                if (result < 0)
                {
                    result = 0;
                    textBox.Text = result.ToString();
                }
                slider.Value = result;
            }
            catch (Exception)
            {
               
                // Any rejected input shows msgError and restores the box to the slider's current
                // value truncated to int. That restore raises TextChanged again, this time with
                // valid digits.
                LANLARELMessageBox.ShowOK(msgError, MessageBoxImage.Error);
                textBox.Text = ((int)slider.Value).ToString();
            }
        }

        public void LeftSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
            // neighbour, so 2.5 stores 2 and 3.5 stores 4.
            LeftChangeSliderValue = Convert.ToInt32(slider.Value);
        }
        public void RightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            RightChangeSliderValue = Convert.ToInt32(slider.Value);
        }
    }


}
