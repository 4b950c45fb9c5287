/*
 * An items control whose header button opens a popup holding the items. PopubButtons_Click is the
 * public handler that closes the popup again.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VELVARIA.Helpers.CustomControls
{
    public class DropDownButton : ItemsControl
    {
        /// <summary>
        /// Header defaults to an empty string and HeaderStyle to null.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(DropDownButton), new PropertyMetadata(""));
        public static readonly DependencyProperty HeaderStyleProperty = DependencyProperty.Register("HeaderStyle", typeof(Style), typeof(DropDownButton), new PropertyMetadata((PropertyChangedCallback)null));

        private Button headerButton;
        private Popup popup;

        static DropDownButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // These are direct casts, so a template part of another type throws
            // InvalidCastException here. A missing header button makes the Click subscription
            // below throw.
            headerButton = (Button)GetTemplateChild("ddb_HeaderButton");
            popup = (Popup)GetTemplateChild("ddb_Popup");

            headerButton.Click += HeaderButton_Click;

            var s = (ItemsPresenter)GetTemplateChild("ddb_Presenter");
        }

	    private void HeaderButton_Click(object sender, RoutedEventArgs e)
        {
            // This only opens the popup, so clicking the header while it is open leaves it open.
            popup.IsOpen = true;
        }

        public void PopubButtons_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = false;
        }

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public Style HeaderStyle
        {
            get => (Style)GetValue(HeaderStyleProperty);
            set => SetValue(HeaderStyleProperty, value);
        }
    }
}
