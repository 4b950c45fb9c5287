/*
 * Provides two XAML helpers: a Freezable proxy whose Data property can carry a binding into places
 * outside the visual tree, and attached MaxLength and Mask properties for a ComboBox. Setting
 * either attached property hooks the box's Loaded event. On load, both values are copied onto the
 * ComboBox's inner TextBox, and the context menus of both are removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.Behaviours
{
    public class BindingProxy : Freezable
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        /// <summary>
        /// Freezable calls this whenever it needs a new instance of the proxy, for example when
        /// cloning.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
    }

    public static class ComboboxExtension
    {
        /// <summary>
        /// The default of 0 is also the TextBox value for no length limit, so an unset MaxLength
        /// copied on load leaves the inner text box unlimited.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty =
            DependencyProperty.RegisterAttached(
                "MaxLength",
                typeof(Int32),
                typeof(ComboboxExtension),
                new PropertyMetadata(0, OnMaxLengthPropertyChanged));

        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.RegisterAttached(
                "Mask",
                typeof(String),
                typeof(ComboboxExtension),
                new PropertyMetadata(OnMaskPropertyChanged));

        private static void OnMaxLengthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SubscribeOnLoad(d);
        }

        private static void OnMaskPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SubscribeOnLoad(d);
        }

        public static Int32 GetMaxLength(DependencyObject obj)
        {
            return (Int32)obj.GetValue(MaxLengthProperty);
        }

        public static void SetMaxLength(DependencyObject obj, Int32 value)
        {
            obj.SetValue(MaxLengthProperty, value);
        }

        public static String GeMask(DependencyObject obj)
        {
            return (String)obj.GetValue(MaskProperty);
        }

        public static void SetMask(DependencyObject obj, String value)
        {
            obj.SetValue(MaskProperty, value);
        }

        /// <summary>
        /// Removing before adding keeps a single Loaded handler even when both MaxLength and Mask
        /// are set. A d that is not a ComboBox throws InvalidCastException here.
        /// </summary>
        private static void SubscribeOnLoad(DependencyObject d)
        {
            var combobox = (ComboBox)d;
            combobox.Loaded -= Combobox_Loaded;
            combobox.Loaded += Combobox_Loaded;
        }

        /// <summary>
        /// Values are copied only when the box loads, so a later change takes effect at the next
        /// Loaded event.
        /// </summary>
        private static void Combobox_Loaded(Object sender, RoutedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            var textbox = WPFHelper.GetChildOfType<TextBox>(combobox);
            combobox.ContextMenu = textbox.ContextMenu = null;
            textbox.SetValue(TextBox.MaxLengthProperty, combobox.GetValue(MaxLengthProperty));
            textbox.SetValue(Masking.MaskProperty, combobox.GetValue(MaskProperty));
        }
    }
}
