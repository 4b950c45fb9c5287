/*
 * A date-range picker: a text box shows StartPeriod and EndPeriod as short dates, and a popup
 * holds two Calendars whose picks are confirmed with OK or dropped with Cancel. OnApplyTemplate
 * looks up the named template parts and subscribes to their events, and the Loaded handler then
 * writes the range text and selects the stored dates in the calendars. Each calendar change
 * updates its date label and the day count, and disables OK when the start falls after the end.
 * Confirming copies the calendar dates into the properties, whose change callbacks refresh the
 * shown range.
 */
namespace VELVARIA.Helpers.CustomControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public class PeriodPicker : Control
    {
        private Popup calendarPopup;
        private Calendar startPeriodCalendar;
        private Calendar endPeriodCalendar;
        private TextBox fieldDatesRange;
        private TextBlock fieldStartPeriodDate;
        private TextBlock fieldEndPeriodDate;
        private TextBlock fieldSelectedDaysCount;

        private Button calendarOkBtn;
        private Button calendarCancelBtn;
        private Button showCalendar;

        private Border border;

        #region DependencyProperty

        /// <summary>
        /// The default is today's date as of the moment this static field is initialized, not as of
        /// each control's creation.
        /// </summary>
        public static readonly DependencyProperty StartPeriodProperty = DependencyProperty.Register(
            nameof(StartPeriod), 
            typeof(DateTime), 
            typeof(PeriodPicker),
            new PropertyMetadata(DateTime.Now.Date, OnStartPeriodPropertyChanged));

        /// <summary>
        /// Width of the range text box, held as text. RefreshRange converts it with
        /// Convert.ToInt32, so it must be a whole number such as the default "210".
        /// </summary>
        public static readonly DependencyProperty SizeWithProperty = DependencyProperty.Register(
            nameof(PanelWidth),
            typeof(string),
            typeof(PeriodPicker),
            new PropertyMetadata("210", null));

        public static readonly DependencyProperty EndPeriodProperty = DependencyProperty.Register(
            nameof(EndPeriod), 
            typeof(DateTime), 
            typeof(PeriodPicker),
            new PropertyMetadata(DateTime.Now.Date, OnEndPeriodPropertyChanged));
        #endregion

        static PeriodPicker() => DefaultStyleKeyProperty.OverrideMetadata(typeof(PeriodPicker),
                new FrameworkPropertyMetadata(typeof(PeriodPicker)));

        #region Overrides
        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes 
        /// (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate" />. 
        /// In simplest terms, this means the method is called just before a UI element displays in an application. 
        /// For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            LoadingElements();
            // The range text and the calendar selections are set on Loaded, after LoadingElements
            // has located the parts.
            this.Loaded += PeriodPicker_Loaded;
        }
        #endregion

        #region Propertys
        public DateTime StartPeriod
        {
            get => (DateTime)GetValue(StartPeriodProperty);
            // The setter stores only the date part. Values that arrive through bindings or
            // SetValue skip this wrapper and keep their time of day.
            set => SetValue(StartPeriodProperty, value.Date);
        }

        public DateTime EndPeriod
        {
            get => (DateTime)GetValue(EndPeriodProperty);
            set => SetValue(EndPeriodProperty, value.Date);
        }
        public string PanelWidth
        {
            get => (string)GetValue(SizeWithProperty);
            set => SetValue(SizeWithProperty, value);
        }
        #endregion

        #region Static method
        /// <summary>
        /// These can run when the value changes before the template is applied, and RefreshRange then
        /// does nothing; Init refreshes the text once the control is loaded.
        /// </summary>
        public static void OnEndPeriodPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PeriodPicker)d).RefreshRange();
        public static void OnStartPeriodPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PeriodPicker)d).RefreshRange();
        #endregion

        #region Private method
        private void LoadingElements()
        {
            // Each part is used without a null check, so the template has to contain every one of
            // these names with the matching type.
            border = Template.FindName("Border", this) as Border;
            border.MouseLeave += Border_MouseLeave;

            startPeriodCalendar = Template.FindName("StartPeriodCalendar", this) as Calendar;
            startPeriodCalendar.PreviewMouseUp += PeriodCalendar_PreviewMouseUp;
            startPeriodCalendar.SelectedDatesChanged += PeriodCalendar_SelectedDatesChanged;

            endPeriodCalendar = Template.FindName("EndPeriodCalendar", this) as Calendar;
            endPeriodCalendar.PreviewMouseUp += PeriodCalendar_PreviewMouseUp;
            endPeriodCalendar.SelectedDatesChanged += PeriodCalendar_SelectedDatesChanged;

            calendarOkBtn = Template.FindName("CalendarOkBtn", this) as Button;
            calendarOkBtn.Click += CalendarOkBtn_Click;

            calendarCancelBtn = Template.FindName("CalendarCancelBtn", this) as Button;
            calendarCancelBtn.Click += CalendarCancelBtn_Click;

            calendarPopup = Template.FindName("CalendarPopup", this) as Popup;
            calendarPopup.MouseLeave += CalendarPopup_MouseLeave;

            showCalendar = Template.FindName("ShowCalendar", this) as Button;
            showCalendar.Click += ShowCalendar_Click;

            fieldDatesRange = Template.FindName("FieldDatesRange", this) as TextBox;

            fieldDatesRange.PreviewMouseLeftButtonUp += FieldDatesRange_PreviewMouseLeftButtonUp;

            fieldEndPeriodDate = Template.FindName("FieldEndPeriodDate", this) as TextBlock;
            fieldStartPeriodDate = Template.FindName("FieldStartPeriodDate", this) as TextBlock;
            fieldSelectedDaysCount = Template.FindName("FieldSelectedDaysCount", this) as TextBlock;
        }

        private void Border_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        public void RefreshRange()
        {
            if (fieldDatesRange == null)
            {
                return;
            }
            fieldDatesRange.Text = GetFormatDateRange();
            // The width is reapplied on each refresh, so a PanelWidth change shows up the next
            // time a period property changes.
            fieldDatesRange.Width = Convert.ToInt32(PanelWidth);
        }

        /// <summary>
        /// The short date pattern of the current culture sets the format; equal start and end dates
        /// show the same date on both sides of " - ".
        /// </summary>
        private string GetFormatDateRange() => $"{StartPeriod.ToShortDateString()} - {EndPeriod.ToShortDateString()}";

        /// <summary>
        /// Only closes the popup. The calendars keep the unconfirmed selection, so reopening the
        /// popup shows it again.
        /// </summary>
        private void CalendarCancelBtn_Click(object sender, RoutedEventArgs e) => calendarPopup.IsOpen = false;

        private void CalendarOkBtn_Click(object sender, RoutedEventArgs e)
        {
            calendarPopup.IsOpen = false;
            // A calendar with no selection leaves its property unchanged; a new value triggers
            // RefreshRange through the property callbacks.
            StartPeriod = startPeriodCalendar.SelectedDate ?? StartPeriod;
            EndPeriod = endPeriodCalendar.SelectedDate ?? EndPeriod;
        }

        private void ShowCalendar_Click(object sender, RoutedEventArgs e) => calendarPopup.IsOpen = !calendarPopup.IsOpen;

        private void CalendarPopup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => calendarPopup.IsOpen = false;

        private void PeriodCalendar_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A Calendar keeps mouse capture in its CalendarItem after a day is clicked. Releasing
            // it lets the next click reach another control, such as the OK button, right away.
            if (System.Windows.Input.Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
            {
                System.Windows.Input.Mouse.Capture(null);
            }
        }

        private void PeriodCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            var calendar = (Calendar)sender;

            // The label is chosen by the calendar's template name, so any calendar not named
            // StartPeriodCalendar updates the end label.
            var fieldPeriodDate = calendar.Name == "StartPeriodCalendar" ? fieldStartPeriodDate : fieldEndPeriodDate;

            // A cleared selection leaves the shown date and day count as they are.
            if (!calendar.SelectedDate.HasValue)
            {
                return;
            }
            var date = calendar.SelectedDate.Value.Date;

            fieldPeriodDate.Text = date.ToShortDateString();

            // The day count is computed only once both calendars have a selection.
            if (startPeriodCalendar.SelectedDate.HasValue)
            {
                if (endPeriodCalendar.SelectedDate.HasValue)
                {
                    DateTime startPeriod = startPeriodCalendar.SelectedDate.Value.Date;
                    DateTime endPeriod = endPeriodCalendar.SelectedDate.Value.Date;

                    bool isCorrectPeriodDate = startPeriod <= endPeriod;

                    calendarOkBtn.IsEnabled = isCorrectPeriodDate;

                    var days = 0;
                    if(isCorrectPeriodDate)
                    {
                        // The range is inclusive: the 3rd to the 5th of a month gives (5 - 3) + 1
                        // = 3 days. When the start is after the end, days stays 0 and OK is
                        // disabled.
                        days = startPeriod == endPeriod ? 1 : ((endPeriod - startPeriod).Days + 1);
                    }
                    var textPostfix = string.Empty;

                    // The first postfix is used for 1 and for 21, 31, 41 and so on; 11 and every
                    // other count get the second. For example, 21 gives "21 день" and 12 gives "12
                    // дн.".
                    if (days == 1 || days > 20 && days % 10 == 1)
                    {
                        textPostfix = "день";
                    }
                    else
                    {
                        textPostfix = "дн.";
                    }
                    fieldSelectedDaysCount.Text = $"{days} {textPostfix}";
                }
            }
        }

        private void FieldDatesRange_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void PeriodPicker_Loaded(object sender, RoutedEventArgs e) => Init();

        /// <summary>
        /// Assigning SelectedDate raises SelectedDatesChanged, so this also fills in the start and
        /// end labels and the day count.
        /// </summary>
        private void Init()
        {
            RefreshRange();
            startPeriodCalendar.SelectedDate = StartPeriod;
            endPeriodCalendar.SelectedDate = EndPeriod;
        }

        #endregion
    }
}
