using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VELVARIA.Helpers.CustomControls
{
    /// <summary>
    /// Search field over a collection: the typed text filters the default view of Source to the
    /// items that have a public text property containing it (case-insensitive). Blank text shows
    /// every item.
    /// </summary>
    public class SearchBox : TextBox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(IEnumerable), typeof(SearchBox), new PropertyMetadata(null, OnSourceChanged));

        public IEnumerable Source
        {
            get { return (IEnumerable)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SearchBox)d).ApplyFilter();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            if (Source == null)
                return;
            ICollectionView view = CollectionViewSource.GetDefaultView(Source);
            if (view == null)
                return;
            string text = Text?.Trim();
            if (string.IsNullOrEmpty(text))
                view.Filter = null;
            else
                view.Filter = item => Matches(item, text);
        }

        private static bool Matches(object item, string text)
        {
            if (item == null)
                return false;
            if (item is string s)
                return s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            return item.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => p.GetValue(item) as string)
                .Any(v => v != null && v.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
