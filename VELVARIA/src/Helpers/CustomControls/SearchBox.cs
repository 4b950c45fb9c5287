using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.CustomControls
{
    /// <summary>
    /// Search field: its text is bound by the owner, which filters its own list from it (for
    /// example UCListOfShops.Filter); Source holds the rows the search runs over, as the owner
    /// hands them on.
    /// </summary>
    public class SearchBox : TextBox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(IEnumerable), typeof(SearchBox), new PropertyMetadata(null));

        public IEnumerable Source
        {
            get { return (IEnumerable)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }
}
