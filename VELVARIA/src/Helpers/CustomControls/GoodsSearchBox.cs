/*
 * Lets the user search goods by typing or by barcode scanner, shows matches in a popup list and
 * confirms a pick through a bound SearchResultsViewModel. OnApplyTemplate finds the template's
 * named parts and wires their events, so the style must supply every part before any handler runs.
 * Key releases in the text box drive filtering and picking. A scanner-manager event marks the
 * start and end of a scan, and KeyUp uses those flags and a 1700 ms gap between keys to treat the
 * typed characters as one code. Assigning SearchResults binds ItemsSource to its DisplayedResults,
 * which fills the list, and every pick ends in ConfirmSelection calling Confirm on the view model.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.UI.ViewModels;
using VELVARIA.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;


namespace VELVARIA.Helpers.CustomControls
{
    public class GoodsSearchBox : Control
    {
        private Border _mainBorder;

        private TextBox _watermark;

        private TextBox _searchField;

        private ListView _foundedList;

        private Button _goodsWithoutPriceBtn;

        /// <summary>
        /// Set while an arrow key moves the selection into the list, so that selection is not a pick.
        /// </summary>
        private bool isArrowSelecting;

        /// <summary>
        /// Set when the scanner manager reports a cleared field, which starts a scan. Cleared by
        /// Enter, by a gap of more than 1700 ms between keys, or when the scan is finished.
        /// </summary>
        private bool isStartBarcodeScanerPut;

        /// <summary>
        /// Set when a scan ends. The next KeyUp filters once with the whole code, confirms it and
        /// then clears both scan flags.
        /// </summary>
        private bool isFinishBarcodeScanerPut;

        /// <summary>
        /// Time of the last key seen during a scan, measured against the 1700 ms window. It is
        /// reset to DateTime.MinValue when a scan ends or Enter is pressed.
        /// </summary>
        private DateTime lastBarkodeCharTime;

        private Popup _mainPopup;

        private Button _img;

        /// <summary>
        /// Backs the SearchResults property; it is registered under the name "SearchResults".
        /// </summary>
        public static readonly DependencyProperty MyPropertyProperty;

        /// <summary>
        /// This can be used to see what item has been selected
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty;

        /// <summary>
        /// List of data to bind with
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty;

        /// <summary>
        /// Property for the string watermark
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty;

        static GoodsSearchBox()
        {
            // The change callback moves the ItemsSource binding to each newly assigned view model.
            MyPropertyProperty = DependencyProperty.Register("SearchResults", typeof(SearchResultsViewModel), typeof(GoodsSearchBox), new PropertyMetadata(null, new PropertyChangedCallback(onSearchResultsChanged)));
            SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(GoodsSearchBox), new PropertyMetadata(null));
            // OnItemSourceChanged copies every new value straight into the list's ItemsSource.
            ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable<object>), typeof(GoodsSearchBox), new PropertyMetadata(null, OnItemSourceChanged));
            WatermarkProperty = DependencyProperty.Register("Watermark", typeof(string), typeof(GoodsSearchBox), new PropertyMetadata(string.Empty, OnWatermarkChanged));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GoodsSearchBox), new FrameworkPropertyMetadata(typeof(GoodsSearchBox)));
        }

        public override void OnApplyTemplate()
        {
            // FindName results are cast with as, so a template that lacks a named part leaves its
            // field null and the event hookup that follows throws.
            _img = (Template.FindName("BtnEraseDropDownShow", this) as Button);
            _img.Click += _img_Click;
            _mainBorder = (Template.FindName("MainBorder", this) as Border);
            _watermark = (Template.FindName("Watermark", this) as TextBox);
            _searchField = (Template.FindName("SearchField", this) as TextBox);
            _foundedList = (Template.FindName("FoundedList", this) as ListView);
            _goodsWithoutPriceBtn = (Template.FindName("GoodsWithoutPriceBtn", this) as Button);
            _searchField.TextChanged += _searchField_TextChanged;
            _goodsWithoutPriceBtn.Click += _goodsWithoutPriceBtn_Click;
            _searchField.KeyUp += _searchField_KeyUp;
            _mainPopup = (Template.FindName("MainPopup", this) as Popup);
            // The scanner subscription is made in Loaded and removed in Unloaded, so the control
            // only hears scans while it is in the visual tree.
            Loaded += GoodsSearchBox_Loaded;
            Unloaded += GoodsSearchBox_Unloaded;
            _foundedList.SelectionChanged += _foundedList_SelectionChanged;
        }

        private void _searchField_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Builds a temporary goods record from the typed text, so a sale can go ahead without a
        /// catalog match. It confirms with withoutPrice set, which skips the list checks in
        /// ConfirmSelection.
        /// </summary>
        private void _goodsWithoutPriceBtn_Click(object sender, RoutedEventArgs e)
        {
            IUnitTypeEngine unitTypeEngine = ServiceLocator.Get<IUnitTypeEngine>();
            Goods goods = new Goods();
            goods.FirmID = LANLARELApi.CurrentRegister.FirmId;
            goods.Status = GoodsStatus.Temp;
            goods.Name = ActualText;
            goods.TypeID = 1L;
            goods.GoodsGroupID = new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69");
            goods.NameToSearch = ActualText;
            // The vendor code is a CRC32 of firm, name and status text, and the ID is a GUID
            // derived from the vendor code plus that same text. For example, firm 5 with name
            // "milk" gives the text "5milkTemp".
            string text = $"{goods.FirmID}{goods.Name}{goods.Status}";
            goods.VendorCode = (goods.VendorCodeToSearch = DataHelper.GetCrc32IDFromString(text).ToString());
            string guidsource = goods.VendorCode + text;
            goods.ID = TextUtil.GetGuidFromString(guidsource);
            SearchableGoodsViewModel selectedItem = new SearchableGoodsViewModel(goods);
            SelectedItem = selectedItem;
            ConfirmSelection(withoutPrice: true);
        }

        /// <summary>
        /// Works as clear-and-close only while the popup is open. The IsDropDownOpen setter hides
        /// this button whenever the popup is closed.
        /// </summary>
        private void _img_Click(object sender, RoutedEventArgs e)
        {
            if (IsDropDownOpen)
            {
                ActualText = string.Empty;
                IsDropDownOpen = false;
            }
        }

        /// <summary>
        /// In clear mode the list selection changes while results are reset, and that must not
        /// count as a pick; nor does a selection that an arrow key makes or that refiltering
        /// clears.
        /// </summary>
        private void _foundedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool? isClearMode = SearchResults?.IsClearMode;
            // A null SearchResults leaves isClearMode without a value, which counts as not being
            // in clear mode.
            if ((isClearMode.HasValue && isClearMode.GetValueOrDefault()) || isArrowSelecting || _foundedList.SelectedItem == null)
            {
                return;
            }
            // The popup is closed and the text cleared before confirming. Because the popup is
            // already closed, ConfirmSelection skips its own close-and-clear step.
            IsDropDownOpen = false;
            ActualText = string.Empty;
            SelectedItem = _foundedList.SelectedItem;
            ConfirmSelection();
            IsDropDownOpen = false;
            // Shows the watermark again and returns focus to the search box, ready for the next
            // item.
            PlaceHolderEnabled = true;
        }

        private void GoodsSearchBox_Unloaded(object sender, RoutedEventArgs e)
        {
            // The design-mode guard keeps the designer from touching the global scanner manager.
            if (!DesignerProperties.GetIsInDesignMode(this) && MainData.BarcodeScanerManager != null)
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed -= BarcodeScanerEventArgs;
            }
        }

        private void GoodsSearchBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_searchField.Text))
            {
                _watermark.Visibility = Visibility.Visible;
            }
            _watermark.Text = Watermark;
            if (!DesignerProperties.GetIsInDesignMode(this) && MainData.BarcodeScanerManager != null)
            {
                MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed += BarcodeScanerEventArgs;
                if (SearchResults == null)
                {
                    // Thrown only at run time and only when a scanner manager exists. A missing
                    // SearchResults binding therefore fails when the control loads, not at the
                    // first search.
                    throw new ArgumentNullException("SearchResults");
                }
            }
        }

        /// <summary>
        /// The watermark is a separate TextBox shown over the search field. Each set, true or
        /// false, also moves keyboard focus to the search field.
        /// </summary>
        private bool PlaceHolderEnabled
        {
            get
            {
                return _watermark.Visibility == Visibility.Visible;
            }
            set
            {
                _watermark.Visibility = (value ? Visibility.Visible : Visibility.Collapsed);
                _searchField.Focus();
            }
        }

        /// <summary>
        /// Setting blank text shows the watermark, but setting non-blank text does not hide it;
        /// KeyUp hides it once text is present.
        /// </summary>
        private string ActualText
        {
            get
            {
                return _searchField.Text;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    PlaceHolderEnabled = true;
                }
                _searchField.Text = value;
            }
        }

        /// <summary>
        /// Runs on every key release. Blank text closes the popup, and arrow keys step into the
        /// list before any filtering. When a scan finishes, the code filters and confirms. Enter
        /// with one unselected result selects it, and SelectionChanged then commits it. Enter in
        /// any other case confirms, and ordinary typing refilters on each key.
        /// </summary>
        private async void _searchField_KeyUp(object sender, KeyEventArgs e)
        {
            // Caps Lock releases change nothing.
            if (e.Key == Key.Capital || e.Key == Key.Capital)
            {
                return;
            }
            bool isPresedEnter = e.Key == Key.Return;
            DateTime dtNow = DateTime.Now;
            // Blank text returns before any scan bookkeeping, so no scan flag or timer changes.
            if (!string.IsNullOrWhiteSpace(ActualText))
            {
                PlaceHolderEnabled = false;
            }
            else
            {
                IsDropDownOpen = false;
                PlaceHolderEnabled = true;
                return;
            }
            // A scan ends on Enter or when this key comes more than 1700 ms after the previous
            // one. For example, a last key at t and this key at t+1800 ms ends the scan.
            if (isStartBarcodeScanerPut && (dtNow > lastBarkodeCharTime.AddMilliseconds(1700.0) || isPresedEnter))
            {
                isStartBarcodeScanerPut = false;
                lastBarkodeCharTime = DateTime.MinValue;
                isFinishBarcodeScanerPut = true;
            }
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                e.Handled = true;
                // Only the first arrow press, when nothing is selected, selects row 0.
                // isArrowSelecting keeps SelectionChanged from treating that selection as a pick.
                if (_foundedList.Items.Count > 0 && _foundedList.SelectedIndex == -1)
                {
                    isArrowSelecting = true;
                    try
                    {
                        _foundedList.SelectedIndex = 0;
                    }
                    finally
                    {
                        isArrowSelecting = false;
                    }
                }
                return;
            }
            if (isFinishBarcodeScanerPut)
            {
                // Filters with the complete scanned text before trying to pick a result.
                IsDropDownOpen = await FilterValues();
                bool commitsOnSelectionChanged = false;
                // With exactly one unselected result, selecting row 0 raises SelectionChanged,
                // which already confirms. Calling ConfirmSelection here as well would confirm
                // twice.
                if (_foundedList.SelectedItem == null && _foundedList.Items.Count == 1)
                {
                    if (-1 == _foundedList.SelectedIndex)
                    {
                        commitsOnSelectionChanged = true;
                        _foundedList.SelectedIndex = 0;
                    }
                }
                if (!commitsOnSelectionChanged)
                {
                    ConfirmSelection();
                }
            }
            else if (isPresedEnter && null == _foundedList.SelectedItem && _foundedList.Items.Count == 1 && -1 == _foundedList.SelectedIndex)
            {
                // The selection commits through _foundedList_SelectionChanged, not here.
                _foundedList.SelectedIndex = 0;
            }
            else if (isPresedEnter)
            {
                // ConfirmSelection returns without acting if results exist but none is selected.
                ConfirmSelection();
            }
            else if (string.IsNullOrWhiteSpace(ActualText))
            {
                _foundedList.SelectedIndex = -1;
            }
            // Typing refilters after each key, but during a scan filtering waits until the scan
            // has ended.
            if (!PlaceHolderEnabled && !isStartBarcodeScanerPut && !isFinishBarcodeScanerPut)
            {
                IsDropDownOpen = await FilterValues();
            }
            // Clearing both flags after the scan's filter and confirm makes the next key ordinary
            // typing again.
            if (isFinishBarcodeScanerPut)
            {
                isStartBarcodeScanerPut = false;
                isFinishBarcodeScanerPut = false;
            }
            // Each key during a scan renews the 1700 ms window.
            if (isStartBarcodeScanerPut)
            {
                if (isPresedEnter)
                {
                    lastBarkodeCharTime = DateTime.MinValue;
                }
                else
                {
                    lastBarkodeCharTime = dtNow;
                }
            }
        }

        /// <summary>
        /// Checks guards in order: no view model, then results that exist with none selected, then
        /// a scan in progress. During a scan, a non-empty query that does not parse as a long, such
        /// as "AB12", is sent to the scanner manager as an excise-stamp barcode and nothing is
        /// confirmed. A numeric query goes on to confirm the list selection.
        /// </summary>
        private void ConfirmSelection(bool withoutPrice = false)
        {
            if (!withoutPrice)
            {
                if (SearchResults == null)
                {
                    return;
                }
                if (SearchResults.HasResults && _foundedList.SelectedItem == null)
                {
                    return;
                }
                if (isFinishBarcodeScanerPut || isStartBarcodeScanerPut)
                {
                    long Bc;
                    if (!long.TryParse(SearchResults.LastSearchedQuery, out Bc) && SearchResults?.LastSearchedQuery?.Trim()?.Length > 0)
                    {
                        MainData.BarcodeScanerManager.SendEventExciseStampBarcodeScaned(SearchResults?.LastSearchedQuery?.Trim());
                        return;
                    }
                }
                SelectedItem = _foundedList?.SelectedItem;
            }
            // IsWithoutPrice is set before Confirm runs, so Confirm sees this call's flag.
            SearchResults.IsWithoutPrice = withoutPrice;
            SearchResults.Confirm();
            if (IsDropDownOpen)
            {
                IsDropDownOpen = false;
                ActualText = string.Empty;
            }
        }

        /// <summary>
        /// Returns true whenever a view model exists, so callers open the popup after each filter
        /// even when nothing matches. The without-price button is labelled with the searched text.
        /// </summary>
        private async Task<bool> FilterValues()
        {
            if (SearchResults == null)
            {
                return false;
            }
            await SearchResults.Filter(ActualText);
            _goodsWithoutPriceBtn.Content = ActualText;
            return true;
        }

        /// <summary>
        /// Ignored while the control is disabled or not hit-testable. needClearField starts a scan
        /// by clearing the text and selection and starting the timer, and isPresedEnter ends it. If
        /// both arrive in one event, only the finish flag is left set. Focus moves to the search
        /// field so the scanner's keystrokes land there.
        /// </summary>
        private void BarcodeScanerEventArgs(object sender, BarcodeScanerEventArgs e)
        {
            if (!IsEnabled || !IsHitTestVisible)
            {
                return;
            }
            if (e.needClearField)
            {
                ActualText = string.Empty;
                SelectedItem = null;
                isStartBarcodeScanerPut = true;
                isFinishBarcodeScanerPut = false;
                lastBarkodeCharTime = DateTime.Now;
            }
            if (e.isPresedEnter)
            {
                isStartBarcodeScanerPut = false;
                isFinishBarcodeScanerPut = true;
            }
            if (!base.IsKeyboardFocusWithin)
            {
                _searchField.Focus();
            }
        }

        /// <summary>
        /// Reads and writes the popup directly. Opening widens the popup to the control's width
        /// plus 22 and shows the button with a close icon. Closing hides the button and swaps its
        /// icon for the dropdown one.
        /// </summary>
        private bool IsDropDownOpen
        {
            get
            {
                return _mainPopup.IsOpen;
            }
            set
            {
                if (_mainPopup != null && _mainBorder != null)
                {
                    _mainPopup.Width = ActualWidth + 22.0;
                }
                _mainPopup.IsOpen = value;
                _img.Visibility = ((!value) ? Visibility.Hidden : Visibility.Visible);
                _img.Content = (value ? FindResource("closeWnd_svg") : FindResource("dropdownComboBoxIcon_svg"));
                if (value)
                {
                    _searchField.Focus();
                }
            }
        }

        public SearchResultsViewModel SearchResults
        {
            get
            {
                return (SearchResultsViewModel)GetValue(MyPropertyProperty);
            }
            set
            {
                SetValue(MyPropertyProperty, value);
            }
        }

        public object SelectedItem
        {
            get
            {
                return GetValue(SelectedItemProperty);
            }
            set
            {
                SetValue(SelectedItemProperty, value);
            }
        }

        public IEnumerable<object> ItemsSource
        {
            get
            {
                return (IEnumerable<object>)GetValue(ItemsSourceProperty);
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        private static void OnItemSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GoodsSearchBox gsBox)
            {
                gsBox.UpdateSource();
            }
        }

        public string Watermark
        {
            get
            {
                return (string)GetValue(WatermarkProperty);
            }
            set
            {
                SetValue(WatermarkProperty, value);
            }
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GoodsSearchBox gsBox)
            {
                gsBox.SetWaterMark();
            }
        }

        /// <summary>
        /// Loaded also copies Watermark, which covers a value set before the template parts exist.
        /// </summary>
        public void SetWaterMark()
        {
            if (_watermark != null)
            {
                _watermark.Text = Watermark;
            }
        }

        public void UpdateSource()
        {
            if (_foundedList != null)
            {
                _foundedList.ItemsSource = ItemsSource;
            }
        }

        /// <summary>
        /// The old binding is cleared before the new one is made, so ItemsSource follows only the
        /// current view model's DisplayedResults. Clearing it with no new value returns ItemsSource
        /// to null, which empties the list.
        /// </summary>
        private static void onSearchResultsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GoodsSearchBox searchControl = (GoodsSearchBox)d;
            if (e.OldValue != null)
            {
                BindingOperations.ClearBinding(searchControl, ItemsSourceProperty);
            }
            if (e.NewValue != null)
            {
                searchControl.SetBinding(ItemsSourceProperty, new Binding
                {
                    Path = new PropertyPath("DisplayedResults"),
                    Source = searchControl.SearchResults,
                    Mode = BindingMode.OneWay
                });
            }
        }
    }
}
