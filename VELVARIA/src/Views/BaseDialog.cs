/*
 * Window base for dialogs: on construction it takes the currently active window as its owner, and
 * while loaded it darkens that owner by dimming its content to 0.4 opacity over a black
 * background. On closing it restores full opacity and the saved background brush. With no active
 * window the owner is null and no darkening happens.
 */
using System.Linq;
using System.Windows;

namespace VELVARIA.Views
{
    public class BaseDialog : Window
    {
        private System.Windows.Media.Brush currentOwnerBrush = null;

        public BaseDialog() : base()
        {
            // SingleOrDefault returns null when no window is active and throws when more than one
            // window reports IsActive.
            Window win = System.Windows.Application.Current?.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            Owner = win;
            Loaded += WindowDialog_Loaded;
            Closing += OnWindow_Closing;
        }

        private void OnWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DarkenMaindWindow(false);
        }

        private void WindowDialog_Loaded(object sender, RoutedEventArgs e)
        {
            DarkenMaindWindow(true);
        }

        private void DarkenMaindWindow(bool enable)
        {
            if (Owner != null)
            {
                if (enable)
                {
                    // The owner's brush is saved here so closing can restore it.
                    this.currentOwnerBrush = Owner.Background;
                    ((UIElement)Owner.Content).Opacity = 0.4;
                    Owner.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                }
                else
                {
                    ((UIElement)Owner.Content).Opacity = 1.0;
                    Owner.Background = currentOwnerBrush;
                }
            }
        }
    }
}
