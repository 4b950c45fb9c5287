/*
 * Implements a drop-down multi-select filter. A button opens a popup that holds a ListBox of
 * FilterBoxItem entries, and a text block sums up the active ones. Setting FilterSource, or the
 * list box loading, runs RefreshItemSource, which subscribes the control to each item's
 * FilterItemChanged and writes the summary. Changing an item's Activate calls
 * Item_FilterItemChanged. It keeps an optional all-items entry exclusive of the regular entries,
 * rewrites the summary and raises OnFilterPropetyChanged with the active display names. A
 * FilterSource set before the template is applied shows up once the list box loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using VELVARIA.ViewModels;

namespace VELVARIA.Helpers.CustomControls
{
    public class FilterBox : Control
    {
        public class FilterBoxChange
        {
            public FilterBox FilterBox { get; set; }
            public List<string> Changes { get; set; }
        }

        /// <summary>
        /// A selectable entry. Equality and hashing both use ID, DisplayName and GUID, so two
        /// instances with the same three values compare equal and hash alike even when their
        /// Activate states differ.
        /// </summary>
        public class FilterBoxItem : ViewModelBase, IEquatable<FilterBoxItem>
        {
            public long ID { get; set; }
            private bool activate;
            public Guid GUID { get; set; } = Guid.Empty;

            /// <summary>
            /// Raised with the item itself as the argument; FilterBox listens to it to keep the
            /// selection rules and the summary text current.
            /// </summary>
            public event Action<object> FilterItemChanged;

            public bool Activate
            {
                get { return activate; }
                set
                {
                    SetField(ref activate, value);
                    // Raised on every assignment, including one that repeats the current value,
                    // because the call does not depend on what SetField returns.
                    FilterItemChanged?.Invoke(this);
                }
            }
            /// <summary>
            /// Marks the all-items entry. Activating it clears the regular entries, and it is
            /// activated again when no other entry stays active.
            /// </summary>
            public bool AllItemsFilterOption { get; set; }

            public string DisplayName { get; set; }

            public bool Equals(FilterBoxItem other)
            {
                return other != null && ID == other.ID && DisplayName == other.DisplayName && GUID == other.GUID;
            }

            public override int GetHashCode()
            {
                int hashCode = -1778800531;
                // ID is hashed through its string form; the multiply-and-add chain mixes the same
                // three fields that Equals compares.
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ID.ToString());
                hashCode = hashCode * -1521134295 + GUID.GetHashCode();
                hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DisplayName);
                return hashCode;
            }
        }
        /// <summary>
        /// Word lists every active DisplayName after TitleText. Count does that only when exactly
        /// one item is active; otherwise it shows TitleText followed by the active count in
        /// parentheses.
        /// </summary>
        public enum SelectedViewModeTypes { Word, Count};

        Button _ShowPopupButton;
        Popup _MainPopup;
        ListBox _FilterListBox;
        TextBlock _SelectedValuesBlock;
        Image _filterImage;
        /// <summary>
        /// Defaults to true, so the filter icon is visible unless it is turned off.
        /// </summary>
        public static readonly DependencyProperty HasShowFilterImageProperty = DependencyProperty.Register(nameof(HasShowFilterImage), typeof(bool), typeof(FilterBox), new(true));
        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(FilterBox), new(string.Empty));
        public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register(nameof(ViewMode), typeof(SelectedViewModeTypes), typeof(FilterBox), new(SelectedViewModeTypes.Word));
        /// <summary>
        /// Changes go through OnPropertyChanged, which moves the item subscriptions from the old
        /// collection to the new one.
        /// </summary>
        public static readonly DependencyProperty FilterSourceProperty = DependencyProperty.Register(nameof(FilterSource), typeof(IEnumerable<FilterBoxItem>), typeof(FilterBox), new(default, OnPropertyChanged));

        /// <summary>
        /// Points the default style key at this type so that the theme's FilterBox style supplies
        /// the template.
        /// </summary>
        static FilterBox() { DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterBox), new FrameworkPropertyMetadata(typeof(FilterBox))); }

        public override void OnApplyTemplate()
        {
            // The popup and button are wired only when found, but FilterListBox is subscribed to
            // directly, so the template has to contain a ListBox with that name.
            _ShowPopupButton = Template.FindName("ShowPopupButton", this) as Button;
            _MainPopup = Template.FindName("MainPopup", this) as Popup;
            _FilterListBox = Template.FindName("FilterListBox", this) as ListBox;
            // RefreshItemSource does nothing while the list box reference is null, so this Loaded
            // hook covers a FilterSource assigned before the template was applied.
            _FilterListBox.Loaded += _FilterListBox_Loaded;
            _SelectedValuesBlock = Template.FindName("SelectedValuesBlock", this) as TextBlock;
            _filterImage = Template.FindName("filterImage", this) as Image;

            if (_MainPopup != null)
            {
                _MainPopup.MouseLeave += _MainPopup_MouseLeave;
            }

            if (_ShowPopupButton != null)
            {
                _ShowPopupButton.Click += _ShowPopupButton_Click;
            }
        }

        private void _FilterListBox_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshItemSource();
        }

        private void _MainPopup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // After the popup closes, the check below picks the down-arrow icon so the button
            // matches the closed state.
            _MainPopup.IsOpen = false;
            if (_MainPopup.IsOpen)
            {
                _ShowPopupButton.Content = FindResource("dropdownComboBoxIconUp_svg");
            }
            else
            {
                _ShowPopupButton.Content = FindResource("dropdownComboBoxIcon_svg");
            }
        }

        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        public bool HasShowFilterImage
        {
            get => (bool?)GetValue(HasShowFilterImageProperty) ?? true;
            set => SetValue(HasShowFilterImageProperty, value);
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

        /// <summary>
        /// Receives the control and the DisplayName of every active item, in FilterSource order.
        /// </summary>
        public event Action<object, List<string>> OnFilterPropetyChanged;

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FilterBox filterBox)
            {
                // Detaching from the replaced collection's items stops them from driving this
                // control's text and event after the swap; RefreshItemSource subscribes the new
                // items.
                if (e.OldValue is IEnumerable<FilterBoxItem> oldItems)
                {
                    foreach (var oldItem in oldItems)
                    {
                        oldItem.FilterItemChanged -= filterBox.Item_FilterItemChanged;
                    }
                }
                filterBox.RefreshItemSource();
            }
        }

        /// <summary>
        /// Each call subscribes Item_FilterItemChanged to every item, dropping any earlier
        /// subscription first, so repeated refreshes leave a single handler per item.
        /// </summary>
        private void RefreshItemSource()
        {
            if (_FilterListBox != null && FilterSource is not null)
            {
                // Example: TitleText "Region" with North and South active yields "Region North
                // South".
                string title = TitleText;

                foreach (var item in FilterSource)
                {
                    item.FilterItemChanged -= Item_FilterItemChanged;
                    item.FilterItemChanged += Item_FilterItemChanged;
                    if (item.Activate)
                    {
                        title += $" {item.DisplayName}";
                    }
                }

                if (ViewMode == SelectedViewModeTypes.Word)
                {
                    _SelectedValuesBlock.Text = title;
                }
                else
                {
                    // With exactly one active item the full title is kept. With zero or several
                    // active, for example three, the text becomes "Region (3)".
                    _SelectedValuesBlock.Text = FilterSource.Where(i => i.Activate).Count() == 1 ? title :
                        $"{TitleText} ({FilterSource.Where(i => i.Activate).Count()})";
                }
                // The tooltip always carries the full list of names, even in Count mode.
                _SelectedValuesBlock.ToolTip = title;
                _FilterListBox.ItemsSource = FilterSource;

                if (_filterImage != null)
                {
                    _filterImage.Visibility = HasShowFilterImage ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Runs after each Activate assignment. Selecting the all-items entry clears the regular
        /// ones, and selecting a regular one clears the all-items entry. The summary is then
        /// rebuilt and the event raised, except when nothing is left active and an all-items entry
        /// exists.
        /// </summary>
        private void Item_FilterItemChanged(object sender)
        {
            bool isEmpty = true;
            var changedItem = (FilterBoxItem)sender;
            if (changedItem.AllItemsFilterOption)
            {
                if (changedItem.Activate)
                {
                    foreach (var item in FilterSource)
                    {
                        if (!item.AllItemsFilterOption)
                        {
                            if (item.Activate)
                            {
                                // The handler is detached around this deactivation so that the
                                // method is not re-entered once per cleared item; only the outer
                                // call updates the text and raises the event.
                                item.FilterItemChanged -= Item_FilterItemChanged;
                                item.Activate = false;
                                item.FilterItemChanged += Item_FilterItemChanged;
                            }
                        }
                    }
                }
            }
            else // выбираем обычный итем
            {
                if (changedItem.Activate)
                {
                    // If several entries are flagged as all-items, only the first one is cleared
                    // here.
                    var allItem = FilterSource.Where(i => i.AllItemsFilterOption).FirstOrDefault();
                    if (allItem != null)
                    {
                        allItem.FilterItemChanged -= Item_FilterItemChanged;
                        allItem.Activate = false;
                        allItem.FilterItemChanged += Item_FilterItemChanged;
                    }
                }
            }

            // Example: with All, A and B, and All active, checking A clears All without re-entry,
            // so changes becomes TitleText plus " A" and the event carries [A].
            string changes = TitleText;
            foreach (var item in FilterSource)
            {
                if (item.Activate)
                {
                    changes += $" {item.DisplayName}";
                    isEmpty = false;
                }
            }

            // Unchecking the last item re-activates the all-items option; that assignment
            // re-enters this method, which then updates the text and raises the event, so this
            // branch itself does nothing more. Without an all-items option the empty selection
            // is shown and raised below.
            if (isEmpty && FilterSource.Any(i => i.AllItemsFilterOption))
            {
                FilterSource.First(i => i.AllItemsFilterOption).Activate = true;
            }
            else
            {
                if (ViewMode == SelectedViewModeTypes.Word)
                {
                    _SelectedValuesBlock.Text = changes;
                }
                else
                {
                    _SelectedValuesBlock.Text = FilterSource.Where(i => i.Activate).Count() == 1 ? changes :
                        $"{TitleText} ({FilterSource.Where(i => i.Activate).Count()})";
                }

                _SelectedValuesBlock.ToolTip = changes;
                OnFilterPropetyChanged?.Invoke(this, FilterSource.Where(i => i.Activate).Select(i => i.DisplayName).ToList());
            }
        }

        private void _ShowPopupButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup and swaps the button content to the up- or down-arrow resource to
            // match the new state.
            _MainPopup.IsOpen = !_MainPopup.IsOpen;
            if (_MainPopup.IsOpen)
            {
                _ShowPopupButton.Content = FindResource("dropdownComboBoxIconUp_svg");
            }
            else
            {
                _ShowPopupButton.Content = FindResource("dropdownComboBoxIcon_svg");
            }
        }

        /// <summary>
        /// Activating the all-items entry runs Item_FilterItemChanged when it is subscribed,
        /// clearing the regular entries and raising OnFilterPropetyChanged. Because Activate raises
        /// its event on every assignment, this happens even if the entry was already active.
        /// Nothing happens when FilterSource is null, empty or has no such entry.
        /// </summary>
        public void ResetByDefaultAllOption()
        {
            if (FilterSource is not null && FilterSource.Count() > 0)
            {
                var allOption = FilterSource.Where(v => v.AllItemsFilterOption).FirstOrDefault();
                if (allOption is not null)
                {
                    allOption.Activate = true;
                }
            }
        }
    }
}
