/*
 * A TextBox whose template's inner TextBox starts hidden and is shown or hidden by a search
 * button. Outside design mode, the button gets the ImageButton template and the search image
 * resource.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.CustomControls
{
    public class GridSearchBox : TextBox
    {
        private Button internalButton;
        private TextBox internalTextbox;

        static GridSearchBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GridSearchBox), new FrameworkPropertyMetadata(typeof(GridSearchBox)));
        }
        public GridSearchBox()
        {
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            internalTextbox = WPFHelper.GetChildOfType<TextBox>(this);
            internalTextbox.Visibility = Visibility.Hidden;

            internalButton = WPFHelper.GetChildOfType<Button>(this); 
            internalButton.Click += InternalButton_Click;

            if(!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) 
            {
                internalButton.Template = FindResource("ImageButton") as ControlTemplate;
                internalButton.Content = FindResource("searchDrawingImage");
            }
        }

        private void InternalButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only Visible and Hidden are switched, so a Collapsed box is left alone. Hiding also
            // clears the typed text, and Hidden keeps the box's layout space.
            if (internalTextbox.Visibility == Visibility.Visible)
            {
                internalTextbox.Visibility = Visibility.Hidden;
                internalTextbox.Text = string.Empty;
            }
            else if(internalTextbox.Visibility == Visibility.Hidden)
            {
                internalTextbox.Visibility = Visibility.Visible;
            }
        }
    }
}
