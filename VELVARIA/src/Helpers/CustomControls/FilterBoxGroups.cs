/*
 * Shows a popup list of FilterBoxItem checks under a summary text block and keeps the selection
 * consistent. The item flagged AllItemsFilterOption excludes every other item, and clearing all
 * items turns it back on. Each item raises FilterItemChanged from its Activate setter.
 * RefreshItemSource subscribes Item_FilterItemChanged to every item and fills the list and
 * summary. The handler then enforces the exclusion rule, rebuilds the summary and raises
 * OnFilterPropetyChanged with the active display names. The popup is toggled by the header button
 * and closed when the pointer leaves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace VELVARIA.Helpers.CustomControls
{
    public class FilterBoxGroups : Control
    {
        private Button _ShowPopupButton;
        private Popup _MainPopup;
        private ListBox _FilterListBox;
        private TextBlock _SelectedValuesBlock;
        private Border _mainBorder;
        private Grid _popupGrid;
        public static readonly DependencyProperty TitleTextProperty;
        public static readonly DependencyProperty ViewModeProperty;
        public static readonly DependencyProperty FilterSourceProperty;
        static FilterBoxGroups()
        {
            TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(FilterBoxGroups), new PropertyMetadata(string.Empty));
            ViewModeProperty = DependencyProperty.Register("ViewMode", typeof(SelectedViewModeTypes), typeof(FilterBoxGroups), new PropertyMetadata(SelectedViewModeTypes.Word));
            // The callback runs only when FilterSource is replaced with another instance, not when
            // items are added to or removed from an existing collection.
            FilterSourceProperty = DependencyProperty.Register("FilterSource", typeof(IEnumerable<FilterBoxItem>), typeof(FilterBoxGroups), new PropertyMetadata(null, OnPropertyChanged));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterBoxGroups), new FrameworkPropertyMetadata(typeof(FilterBoxGroups)));
        }

        public override void OnApplyTemplate()
        {
            // Parts are fetched by name, but only the popup and the button are null-checked.
            // Whenever the list box is found, RefreshItemSource also uses the text block, the
            // border and the grid.
            _ShowPopupButton = this.Template.FindName("ShowPopupButton", this) as Button;
            _MainPopup = this.Template.FindName("MainPopup", this) as Popup;
            _FilterListBox = this.Template.FindName("FilterListBox", this) as ListBox;
            _SelectedValuesBlock = this.Template.FindName("SelectedValuesBlock", this) as TextBlock;
            _mainBorder = this.Template.FindName("MainBorder", this) as Border;
            _popupGrid = this.Template.FindName("PopupGrid", this) as Grid;
            if(_MainPopup!=null)
            {
                _MainPopup.MouseLeave += _MainPopup_MouseLeave;
            }
            if (_ShowPopupButton != null)
            {
                _ShowPopupButton.Click += _ShowPopupButton_Click;
            }
            RefreshItemSource();
        }

        private void _MainPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the popup closes it and switches the button back to the closed-state icon
            // resource. FindResource throws if the key cannot be resolved.
            _MainPopup.IsOpen = false;
            if(_MainPopup.IsOpen)
            {
                _ShowPopupButton.Content = this.FindResource("dropdownComboBoxIconUp_svg");
            }
            else
            {
                _ShowPopupButton.Content = this.FindResource("dropdownComboBoxIcon_svg");
            }
        }

        /// <summary>
        /// Raised only from Item_FilterItemChanged, carrying the display names of all active items.
        /// It is not raised when RefreshItemSource refills the list.
        /// </summary>
        public event Action<object, List<string>> OnFilterPropetyChanged;


        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }
        public SelectedViewModeTypes ViewMode
        {
            get => (SelectedViewModeTypes)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }
        public IEnumerable<FilterBoxItem> FilterSource
        {
            get => (IEnumerable<FilterBoxItem>)GetValue(FilterSourceProperty);
            set => SetValue(FilterSourceProperty, value);
        }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FilterBoxGroups box)
            {
                // If FilterSource is set before the template is applied, the list box is still
                // null and OnApplyTemplate fills the list instead.
                box.RefreshItemSource();
            }
        }

        private void RefreshItemSource()
        {
            if (_FilterListBox != null && FilterSource != null)
            {
                // The summary starts with TitleText, then adds a space and the DisplayName of each
                // active item. For example, title "Type" with A and C active gives "Type A C".
                var WorldResult = this.TitleText;
                foreach (var item in FilterSource)
                {
                    // Any earlier subscription is dropped first, so repeated refreshes leave a
                    // single handler per item.
                    item.FilterItemChanged -= Item_FilterItemChanged;
                    item.FilterItemChanged += Item_FilterItemChanged;
                    if(item.Activate)
                    {
                        WorldResult += " " + item.DisplayName;
                    }
                }
                if (ViewMode == SelectedViewModeTypes.Word)
                {
                    _SelectedValuesBlock.Text = WorldResult;
                }
                else
                {
                    // Count mode shows the name list only when exactly one item is active.
                    // Otherwise it shows the title and the count, for example "Type 2", or "Type
                    // 0" when nothing is active.
                    _SelectedValuesBlock.Text = FilterSource.Where(i => i.Activate).Count() == 1 ? WorldResult : $"{TitleText} {FilterSource.Where(i => i.Activate).Count()}";
                }
                // The tooltip always carries the full name list, whatever the mode.
                _SelectedValuesBlock.ToolTip = WorldResult;
                _FilterListBox.ItemsSource = FilterSource;
                // Popup width matches the visible border so the list lines up under it. Before
                // the first layout pass ActualWidth is 0, and the popup is left auto-sized.
                if (_mainBorder.ActualWidth > 0)
                    _popupGrid.Width = _mainBorder.ActualWidth;
            }
        }

        private void Item_FilterItemChanged(object sender)
        {
            var IsAll = true;
            // The sender must be a FilterBoxItem, since only item events are subscribed to this
            // handler.
            var instance = (FilterBoxItem)sender;
            // Turning the all-items entry on clears every other active item. Each one is
            // unsubscribed while it is switched off, because its setter would otherwise rerun this
            // handler for every cleared item.
            if (instance.AllItemsFilterOption)
            {
                if (instance.Activate)
                {
                    foreach (var item in FilterSource)
                    {
                        if (!item.AllItemsFilterOption && item.Activate)
                        {
                            item.FilterItemChanged -= Item_FilterItemChanged;
                            item.Activate = false;
                            item.FilterItemChanged += Item_FilterItemChanged;
                        }
                    }
                }

            }
            else
            {
                // Turning a specific item on clears the first all-items entry, with the same
                // unsubscribe around the change. Turning an item off needs no adjustment at this
                // point.
                if (instance.Activate)
                {
                    var first = FilterSource.Where(i => i.AllItemsFilterOption).FirstOrDefault();
                    if (first != null)
                    {
                        first.FilterItemChanged -= Item_FilterItemChanged;
                        first.Activate = false;
                        first.FilterItemChanged += Item_FilterItemChanged;
                    }
                }
            }
            // Example with items All (active), A and B and title "Type": checking A clears All,
            // builds "Type A" and raises the event with ["A"]. Unchecking A afterwards leaves
            // nothing active, which leads to the branch below.
            var Result = this.TitleText;
            foreach (var item in FilterSource)
            {

                if (item.Activate)
                {
                    Result += " " + item.DisplayName;
                    IsAll = false;
                }
            }
            // If nothing is active, the "all items" entry is turned on; that raises this handler
            // again, which updates the text and raises the event, so this pass then returns early.
            if (IsAll)
            {
                var first = FilterSource.Where(i => i.AllItemsFilterOption).FirstOrDefault();
                if (first != null)
                {
                    first.Activate = true;
                    return;
                }
            }
            if (ViewMode == SelectedViewModeTypes.Word)
            {
                _SelectedValuesBlock.Text = Result;
            }
            else
            {
                _SelectedValuesBlock.Text = FilterSource.Where(i => i.Activate).Count() == 1 ? Result : $"{TitleText} {FilterSource.Where(i => i.Activate).Count()}";
            }
            _SelectedValuesBlock.ToolTip = Result;
            // ToList hands subscribers a snapshot of the active names in FilterSource order.
            OnFilterPropetyChanged?.Invoke(this, FilterSource.Where(i => i.Activate).Select(i => i.DisplayName).ToList());
        }

        private void _ShowPopupButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup and shows the up icon while it is open and the down icon while it
            // is closed.
            _MainPopup.IsOpen = !_MainPopup.IsOpen;
            if (_MainPopup.IsOpen)
            {
                _ShowPopupButton.Content = this.FindResource("dropdownComboBoxIconUp_svg");
            }
            else
            {
                _ShowPopupButton.Content = this.FindResource("dropdownComboBoxIcon_svg");
            }
        }

        /// <summary>
        /// Turns on the first all-items entry. Through its setter and the handler subscribed in
        /// RefreshItemSource, this clears the other items, rewrites the summary and raises
        /// OnFilterPropetyChanged. Before a refresh has subscribed the items, only the flag
        /// changes.
        /// </summary>
        public void ResetByDefaultAllOption()
        {
            if(FilterSource !=null && FilterSource.Count()>0)
            {
                var allopt = FilterSource.Where(v => v.AllItemsFilterOption).FirstOrDefault();
                if(allopt !=null)
                {

                    allopt.Activate = true;
                }
            }
        }
        /// <summary>
        /// Word lists the active names after the title. Count lists them only when a single item is
        /// active and otherwise shows how many are active.
        /// </summary>
        public enum SelectedViewModeTypes
        {
            Word,
            Count
        }
        public class FilterBoxItem : ViewModels.ViewModelBase
        {
            public long ID { get; set; }
            private bool activate;
            /// <summary>
            /// The setter raises FilterItemChanged after SetField on every assignment, including
            /// the ones FilterBoxGroups makes itself, which is why that control unsubscribes around
            /// them.
            /// </summary>
            public bool Activate
            {
                get { return activate; }
                set
                {
                    this.SetField(ref activate, value, "Activate");
                    this.FilterItemChanged?.Invoke(this);
                }
            }
            /// <summary>
            /// Marks the entry that stands for all items. FilterBoxGroups treats the first such
            /// entry as exclusive of all the others.
            /// </summary>
            public bool AllItemsFilterOption { get; set; }
            public string DisplayName { get; set; }
            public Guid GUID { get; set; } = Guid.Empty;
            public event Action<object> FilterItemChanged;
        }
        /// <summary>
        /// Pairs a FilterBox with a list of change strings.
        /// </summary>
        public class FilterBoxChange
        {
            public FilterBox FilterBox { get; set; }
            public List<string> Changes { get; set; }
        }
    }
}
