/*
 * Editable, searchable combo box whose items come from a SearchResultsViewModel. Each key release
 * copies the typed text to ActualText, the view model filters on it, and the drop-down opens when
 * there are results; Enter or closing the drop-down confirms the choice through the view model.
 * When empty and unfocused it can show its Tag as grey placeholder text, tracked by
 * PlaceHolderEnabled. Events from MainData.BarcodeScanerManager start a scan mode in which
 * keystrokes skip filtering until Enter or a pause over 1700 ms ends the scan; the box then
 * filters once and confirms.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VELVARIA.Helpers.UI.ViewModels;
using InputKey = System.Windows.Input.Key;

namespace VELVARIA.Helpers.CustomControls
{
    public class SearchCombobox : ComboBox
    {
        /// <summary>
        /// Inner text box of the template, found in OnApplyTemplate. It is null until then, so
        /// every use checks it.
        /// </summary>
        private TextBox internalTextbox;
        /// <summary>
        /// Foreground captured at construction so DisablePlaceHolder can restore it after the grey
        /// placeholder brush.
        /// </summary>
        private Brush DefaultBrush;
        private const string charSpace = " ";

        /// <summary>
        /// Scan state: start is set when the scanner manager reports a new scan, and finish is set
        /// once Enter or a timeout ends it. KeyUp clears both after handling the finished scan.
        /// </summary>
        private bool isStartBarcodeScanerPut =false;
        private bool isFinishBarcodeScanerPut = false;
        /// <summary>
        /// Time of the last scanned keystroke; MinValue means no scan timing is running.
        /// </summary>
        private DateTime lastBarkodeCharTime = DateTime.MinValue;

        public static readonly DependencyProperty SearchResultsProperty =
           DependencyProperty.Register("SearchResults", typeof(SearchResultsViewModel), typeof(SearchCombobox),
               new PropertyMetadata(null, onSearchResultsChanged));

        static SearchCombobox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchCombobox), new FrameworkPropertyMetadata(typeof(SearchCombobox)));
        }

        public SearchCombobox()
        {
            Loaded += ComboBox_Loaded;
            Unloaded += ComboBox_UnLoaded;


            KeyUp += SearchCombobox_KeyUp;
            LostKeyboardFocus += SearchCombobox_LostFocus;
            GotKeyboardFocus += SearchCombobox_GotFocus;
            DropDownOpened += SearchCombobox_DropDownOpened;
            DropDownClosed += SearchCombobox_DropDownClosed;
            SelectionChanged += SearchCombobox_SelectionChanged;
            DefaultBrush = this.Foreground.Clone();
        }

        private void SearchCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public string ActualText
        {
            get { return (string)this.GetValue(ActualTextProperty); }
            set { this.SetValue(ActualTextProperty, value); }
        }

        public static readonly DependencyProperty ActualTextProperty =
                DependencyProperty.Register("ActualText",
                typeof(string),
                typeof(SearchCombobox),
                new PropertyMetadata(string.Empty, OnActualTextChanged));

        public SearchResultsViewModel SearchResults
        {
            get { return (SearchResultsViewModel)this.GetValue(SearchResultsProperty); }
            set { this.SetValue(SearchResultsProperty, value); }
        }

        public static readonly DependencyProperty PlaceHolderEnabledProperty =
            DependencyProperty.Register("PlaceHolderEnabled",
                typeof(bool), typeof(SearchCombobox),
                new PropertyMetadata(false, OnPlaceHolderEnabledChanged));

        public bool PlaceHolderEnabled
        {
            get { return (bool)this.GetValue(PlaceHolderEnabledProperty); }
            set { this.SetValue(PlaceHolderEnabledProperty, value); }
        }

      

        public static readonly DependencyProperty CtxMenuProperty =
                    DependencyProperty.Register("CtxMenu",
                    typeof(ContextMenu),
                    typeof(SearchCombobox),
                    new PropertyMetadata(null));

        public ContextMenu CtxMenu
        {
            get { return (ContextMenu)this.GetValue(CtxMenuProperty); }
            set { this.SetValue(CtxMenuProperty, value); }
        }

       


        /// <summary>
        /// CtxMenu is applied only here, when the template is applied, so changing it afterwards
        /// does not reach the inner text box.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            internalTextbox = WPFHelper.GetChildOfType<TextBox>(this);
            if (internalTextbox != null)
            {
                ContextMenu = internalTextbox.ContextMenu = CtxMenu;
            }
        }


        /// <summary>
        /// Ignored while the control cannot take input. needClearField starts a scan with empty
        /// text and a fresh timestamp, and isPresedEnter marks it finished. Focusing the box makes
        /// the scanner's keystrokes arrive in KeyUp.
        /// </summary>
        private void BarcodeScanerEventArgs(object sender, BarcodeScanerEventArgs e)
        {
            if (IsEnabled && IsHitTestVisible)
            {
                if (e.needClearField)
                {
                    this.ActualText = string.Empty;
                    this.isStartBarcodeScanerPut = true;
                    this.isFinishBarcodeScanerPut = false;
                    this.lastBarkodeCharTime = DateTime.Now;
                }

                if (e.isPresedEnter)
                {
                    this.isStartBarcodeScanerPut = false;
                    this.isFinishBarcodeScanerPut = true;
                }


                if (!IsKeyboardFocusWithin)
                {
                    Focus();
                }



            }
        }

        /// <summary>
        /// Forcing IsEditable and turning off ComboBox text search leaves matching to the view
        /// model's filter. Outside the designer, and only when a scanner manager exists, a missing
        /// SearchResults throws ArgumentNullException, after the scanner handler has already been
        /// attached.
        /// </summary>
        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(Text))
            {
                PlaceHolderEnabled = true;
            }

            IsEditable = true;
            IsTextSearchEnabled = false;

            if (!DesignerProperties.GetIsInDesignMode(this) &&
                MainData.BarcodeScanerManager != null)
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed +=
                    BarcodeScanerEventArgs;
                if (SearchResults == null)
                    throw new ArgumentNullException(nameof(SearchResults));
            }
        }

        /// <summary>
        /// Detaches the scanner handler under the same condition it was attached, so an unloaded
        /// box stops reacting to scans.
        /// </summary>
        private void ComboBox_UnLoaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this) &&
                MainData.BarcodeScanerManager != null)
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed -=
                    BarcodeScanerEventArgs;
            }
        }

        private void SearchCombobox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(ActualText))
            {
                PlaceHolderEnabled = true;
            }
        }

        private void SearchCombobox_GotFocus(object sender, RoutedEventArgs e)
        {
            PlaceHolderEnabled = false;
        }

        private void SearchCombobox_DropDownClosed(object sender, EventArgs e)
        {
            if (SelectedItem != null)
                ConfirmSelection();
        }

        /// <summary>
        /// Putting the caret at the end clears any text highlight. With nothing selected, the list
        /// is scrolled to its first item.
        /// </summary>
        private void SearchCombobox_DropDownOpened(object sender, EventArgs e)
        {
            RemoveSelection();
            if (SelectedIndex == -1)
            {
                var item = ItemContainerGenerator?.ContainerFromIndex(0) as ComboBoxItem;
                item?.BringIntoView();
            }
        }

        private async void SearchCombobox_KeyUp(object sender, KeyEventArgs e)
        {
            // ActualText is refreshed on every key release, including arrow keys, before any
            // branch below runs.
            ActualText = Text;


            bool isPresedEnter = e.Key == InputKey.Return;

            var dtNow = DateTime.Now;
            // Ends a scan on Enter or after a pause. With the last scanned key at t, a key at t +
            // 1800 ms is over the 1700 ms limit, so the scan counts as finished.
            if ((isStartBarcodeScanerPut) && ((dtNow > lastBarkodeCharTime.AddMilliseconds(1700)) || isPresedEnter))
            {
                this.isStartBarcodeScanerPut = false;
                this.lastBarkodeCharTime = DateTime.MinValue;
                this.isFinishBarcodeScanerPut = true;
            }

            // Arrow keys only move through the list: the first item is selected if none is, and
            // the method returns before any filtering or confirming.
            if (e.Key == InputKey.Down || e.Key == InputKey.Up)
            {
                e.Handled = true;
                if (Items.Count > 0 && SelectedIndex == -1)
                {
                    SelectedIndex = 0;
                }

                return;
            }

            // A finished scan is filtered once with the full scanned text, and a single match is
            // selected automatically before confirming.
            if (isFinishBarcodeScanerPut)
            {
                IsDropDownOpen = await FilterValues();
                if (SelectedItem == null && Items.Count == 1 && SelectedIndex == -1)
                    SelectedIndex = 0;

                ConfirmSelection();
            }
            else if ((isPresedEnter) && SelectedItem == null && Items.Count == 1 && SelectedIndex == -1)
            {
                SelectedIndex = 0;
                ConfirmSelection();
            }
            else if (isPresedEnter)
                ConfirmSelection();
            else if (string.IsNullOrWhiteSpace(Text))
                SelectedIndex = -1;
            else if (Text.Length > 0 && SelectedIndex != -1)
            {
                // Typing after an item was chosen drops the selection. The typed text is saved and
                // written back around clearing the index, and the caret is put back at its end.
                var temp = Text;
                SelectedIndex = -1;
                Text = temp;

                if (internalTextbox != null)
                {
                    if (Text != null)
                        internalTextbox.SelectionStart = Text.Length;
                    internalTextbox.SelectionLength = 0;
                }
            }

            // While the placeholder shows, Text holds the Tag, so no filtering runs on it.
            if (PlaceHolderEnabled)
                return;

            // Filtering runs on ordinary typing only; during a scan it waits for the finish branch
            // above.
            if (!isStartBarcodeScanerPut && !isFinishBarcodeScanerPut)
               IsDropDownOpen = await FilterValues();

            if(isFinishBarcodeScanerPut)
            {
                isStartBarcodeScanerPut = false;
                isFinishBarcodeScanerPut = false;
            }


            // An unfinished scan records this key's time for the 1700 ms check on the next key.
            if (isStartBarcodeScanerPut)
            {
                if((isPresedEnter))
                {
                    this.lastBarkodeCharTime = DateTime.MinValue;
                }
                else
                {
                    lastBarkodeCharTime = dtNow;
                }
            }
        }

        private void RemoveSelection()
        {
            if (internalTextbox != null)
            {
                if (internalTextbox.Text != null)
                    internalTextbox.SelectionStart = internalTextbox.Text.Length;
                internalTextbox.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Without a Tag there is no placeholder text, so Text and Foreground stay unchanged.
        /// </summary>
        private void EnablePlaceHolder()
        {
            if (this.Tag == null) return;

            Text = this.Tag.ToString();
            Foreground = new SolidColorBrush(Color.FromArgb(255, 92, 92, 92));
        }

        private void DisablePlaceHolder()
        {
            if (this.Tag == null) return;

            Text = string.Empty;
            Foreground = DefaultBrush;
        }

        private static void OnPlaceHolderEnabledChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var searchCombobox = (SearchCombobox)depObj;
            var placeHolderEnabled = (bool)e.NewValue;
            if ((bool)e.OldValue == placeHolderEnabled)
                return;

            if (placeHolderEnabled)
                searchCombobox.EnablePlaceHolder();
            else
                searchCombobox.DisablePlaceHolder();
        }

        /// <summary>
        /// While the inner text box has keyboard focus the placeholder state is left alone, so
        /// typing never swaps in the Tag text. Text is only overwritten when no placeholder is
        /// shown, since otherwise it holds the Tag.
        /// </summary>
        private static void OnActualTextChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            var searchCombobox = (SearchCombobox)depObj;
            var actualText = (string)e.NewValue;
            if (searchCombobox.internalTextbox != null && !searchCombobox.internalTextbox.IsKeyboardFocused)
            {
                if (string.IsNullOrEmpty(actualText))
                {
                    searchCombobox.PlaceHolderEnabled = true;
                }
                else
                if (!string.IsNullOrEmpty(actualText))
                {
                    searchCombobox.PlaceHolderEnabled = false;
                }
            }

            if (!searchCombobox.PlaceHolderEnabled)
            {
                if (searchCombobox.Text != actualText)
                {
                    searchCombobox.Text = actualText;
                }
            }
        }

        /// <summary>
        /// Returns false without a view model; otherwise the awaited HasResults value becomes
        /// IsDropDownOpen in KeyUp.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> FilterValues()
        {
            if (SearchResults == null)
                return false;

            await SearchResults.Filter(ActualText);
            return SearchResults.HasResults;
        }

        /// <summary>
        /// Text that produced results but had none of them picked is discarded. During a scan, a
        /// query that does not parse as a long and is not blank is sent to the scanner manager as
        /// an excise stamp barcode, and the box is cleared. A digits-only query such as 12345 falls
        /// through to the normal confirm, which copies Text to ActualText and notifies the view
        /// model.
        /// </summary>
        private void ConfirmSelection()
        {
            if (SearchResults == null)
                return;

            if (SearchResults.HasResults && SelectedItem == null)
            {
                ActualText = string.Empty;
                return;
            }

            if (isFinishBarcodeScanerPut | isStartBarcodeScanerPut)
            {
                if (!long.TryParse(SearchResults.LastSearchedQuery, out long val))
                {
                    if ( SearchResults?.LastSearchedQuery?.Trim()?.Length > 0)
                    {
                        MainData.BarcodeScanerManager.SendEventExciseStampBarcodeScaned(
                            SearchResults?.LastSearchedQuery?.Trim());

                        Text = ActualText = string.Empty;
                        return;
                    }
                }
            }

            ActualText = Text;
            SearchResults.Confirm();
        }

        /// <summary>
        /// ItemsSource is bound one way to the view model's DisplayedResults, so filtering updates
        /// the list. The old binding is cleared first when a view model is replaced or removed.
        /// </summary>
        private static void onSearchResultsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var searchCombobox = (SearchCombobox)d;

            if (e.OldValue != null)
                BindingOperations.ClearBinding(searchCombobox, ItemsSourceProperty);

            if (e.NewValue != null)
                searchCombobox.SetBinding(ItemsSourceProperty, new Binding
                {
                    Path = new PropertyPath(nameof(SearchResultsViewModel.DisplayedResults)),
                    Source = searchCombobox.SearchResults,
                    Mode = BindingMode.OneWay
                });
        }
    }
}
