/*
 * Links a top and a bottom slider from its template to one text box each. Valid digits typed into
 * a box are clamped to the matching max property and set on that slider. Slider moves store a
 * rounded int in TopSliderValue or BottomSliderValue. OnApplyTemplate fetches the parts and hooks
 * Loaded, which pushes nonzero preset values into the sliders. There is no width property, so
 * slider sizes come from the template alone.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.CustomControls
{
    public class CustomVerticalSlider : Control
    {
        Slider TopSlider;
        Slider BottomSlider;

        TextBox TopTextBox;
        TextBox BottomTextBox;
        /// <summary>
        /// Digits-only pattern. The empty string also matches and then fails in Convert.ToInt32,
        /// ending in the catch.
        /// </summary>
        private System.Text.RegularExpressions.Regex rgx;
        private const string errorMsg = "Не корректно задано значення відступу";

        /// <summary>
        /// Null metadata gives all four properties a default of 0.
        /// </summary>
        public static readonly DependencyProperty SliderTopValue =
                DependencyProperty.Register("TopSliderMaxValue", typeof(double), typeof(CustomVerticalSlider), null);
        public static readonly DependencyProperty SliderBottomValue =
            DependencyProperty.Register("BottomSliderMaxValue", typeof(double), typeof(CustomVerticalSlider), null);
        public static readonly DependencyProperty SliderTopChangedValue =
           DependencyProperty.Register("TopSliderValue", typeof(int), typeof(CustomVerticalSlider), null);
        public static readonly DependencyProperty SliderBottomChangedValue =
           DependencyProperty.Register("BottomSliderValue", typeof(int), typeof(CustomVerticalSlider), null);
        static CustomVerticalSlider()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomVerticalSlider), new FrameworkPropertyMetadata(typeof(CustomVerticalSlider)));
        }
        public override void OnApplyTemplate()
        {
           
            rgx = new System.Text.RegularExpressions.Regex("^[0-9]*$");
            this.Loaded += CustomVerticalSlider_Loaded;
            LoadingElements();
        }

        private void CustomVerticalSlider_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero means no preset. A nonzero value set on the slider raises ValueChanged, which
            // writes the rounded value back into this property.
            if (TopSliderValue != 0)
            {
                TopSlider.Value = TopSliderValue;
            } 
            if (BottomSliderValue != 0)
            {
                BottomSlider.Value = BottomSliderValue;
            }
        }

        public double TopSliderMaxValue
        {
            get => (double)GetValue(SliderTopValue);
            set => SetValue(SliderTopValue, value);
        }
        public double BottomSliderMaxValue
        {
            get => (double)GetValue(SliderBottomValue);
            set => SetValue(SliderBottomValue, value);
        }
        public int TopSliderValue
        {
            get => (int)GetValue(SliderTopChangedValue);
            set => SetValue(SliderTopChangedValue, value);
        }
        public int BottomSliderValue
        {
            get => (int)GetValue(SliderBottomChangedValue);
            set => SetValue(SliderBottomChangedValue, value);
        }
        private void LoadingElements()
        {
            // The template must provide these four named parts with matching types, since each
            // result is used right after the as cast.
            TopTextBox = Template.FindName("TopTextBox", this) as TextBox;
            TopTextBox.TextChanged += TopTextBox_TextChanged;
            TopSlider = Template.FindName("TopSlider", this) as Slider;
            TopSlider.ValueChanged += TopSlider_ValueChanged;
            BottomTextBox = Template.FindName("BottomTextBox", this) as TextBox;
            BottomTextBox.TextChanged += BottomTextBox_TextChanged;
            BottomSlider = Template.FindName("BottomSlider", this) as Slider;
            BottomSlider.ValueChanged += BottomSlider_ValueChanged;

        }

        private void BottomTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var changedBox = sender as TextBox;
            SetValueToTextBox(changedBox, BottomTextBox, BottomSlider, BottomSliderMaxValue);
        }
        /// <summary>
        /// Moves the slider from the box text. Digits are converted, values above maxValue are
        /// clamped and written back to the box, and the slider takes the result. The write-back
        /// raises TextChanged again with the clamped digits. Example with maxValue 30: "45" sets
        /// the box to "30" and the slider to 30.
        /// </summary>
        private void SetValueToTextBox(TextBox changedBox, TextBox textBox, Slider slider,double maxValue)
        {
            try
            {
                if (!rgx.IsMatch(changedBox.Text))
                {
                    throw new Exception();
                }
                double result = Convert.ToInt32(changedBox.Text);
                if (result > maxValue)
                {
                    result = maxValue;
                    textBox.Text = result.ToString();
                }
                if (result < 0)
                {
                    result = 0;
                }
                slider.Value = result;
            }
            catch (Exception)
            {
                // Non-digit, empty or out-of-int-range text shows errorMsg and resets the box to
                // the slider value truncated to int.
                LANLARELMessageBox.ShowOK(errorMsg, MessageBoxImage.Error);
                textBox.Text = ((int)slider.Value).ToString();
            }
        }

        private void TopTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var changedBox = sender as TextBox;
            SetValueToTextBox(changedBox, TopTextBox, TopSlider, TopSliderMaxValue);
        }
        private void BottomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            // Convert.ToInt32 rounds halves to the even neighbour, so a slider at 6.5 stores 6 and
            // one at 7.5 stores 8.
            BottomSliderValue =Convert.ToInt32( slider.Value);
        }
        private void TopSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            TopSliderValue = Convert.ToInt32(slider.Value);
        }
    }
}
