/*
 * Synchronization result view whose hyperlink toggles a details panel. A private flag records
 * whether the panel is open, and each click flips it.
 */
using VELVARIA.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Synchronization
{
    /// <summary>
    /// Interaction logic for UCSynchronyzationResult.xaml
    /// </summary>
    public partial class UCSynchronyzationResult : UserControl
    {
        public UCSynchronyzationResult()
        {
            InitializeComponent();           

        }

        /// <summary>
        /// Starts false, so the panel is presumably collapsed initially.
        /// </summary>
        private bool linkClicked = false;

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps exactly one label run in the link after each click.
            Link.Inlines.Clear();

            // The flag is read before it flips. On the first click (false) the label becomes
            // "Згорнути" and the panel is shown; on the second click the label returns to
            // "Детальніше" and the panel collapses.
            var text = linkClicked ? "Детальніше" : "Згорнути";

            Link.Inlines.Add(text);
            DetailsPanel.Visibility = linkClicked ? Visibility.Collapsed : Visibility.Visible;

            linkClicked = !linkClicked;
        }
    }
}
