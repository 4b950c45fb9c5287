/*
 * Backs a data grid with per-grid settings from a GridStorage object looked up by grid id, which
 * holds the column settings, the current row position and the date period. Changes to these are
 * written back into that object. Records are shown through their default collection view, whose
 * cursor is tracked into storage and restored when a list is assigned. A text search filters that
 * view through CombineRecordDelegate. Period, payment-type and payment-order changes call the
 * UpdateGrid and UpdateFilters callbacks supplied by the owner. Each filter-related part is set up
 * only when its FilterType flag is present.
 */
namespace VELVARIA.ViewModels.UtilityViewModels
{
    using VELVARIA.Core.DataAccess.Interfaces;
    using VELVARIA.Core.Infrastructure;
    using VELVARIA.Core.Infrastructure.LocalStorage;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Utils.Extentsions;
    using VELVARIA.Helpers.Commands;
    using VELVARIA.MainHelpers;
    using VELVARIA.ViewModels.UtilityViewModels.Options;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;
    using System.Windows.Data;

    public class GridController<T> : ViewModelBase
    {
        protected GridID gridID { get; set; } = GridID.Undefined;

        protected HashSet<string> ColumnNames { get; set; } = new HashSet<string>();

        private IList<T> records;
        private ICollectionView recordsView;

        private FilterType filterType;
        private string searchedQuery;

        private DateTime startPeriod;
        private DateTime endPeriod;

        private KeyValuePair<PaymentStatus, string> selectedPayment;
        private PaymentOrderOption selectedPaymentOrderOption;

        /// <summary>
        /// These stand for "no restriction" in the user, business-unit and register choices, marked
        /// by an empty ID or an ID of 0.
        /// </summary>
        private readonly User userAll = new User() { ID = string.Empty, FIO = "Всі користувачі" };
        private readonly Helpers.CustomControls.FilterBox.FilterBoxItem buAll = new Helpers.CustomControls.FilterBox.FilterBoxItem() { Activate = true, ID = 0, AllItemsFilterOption = true, DisplayName = "Всі" };
        private readonly RROViewModel rroAll = new RROViewModel(new Rro() { ID = 0, Name = "Всі ПРРО" });

        private IUserEngine userEngine;
        private IBusinessUnitEngine businessUnitEngine;
        private IRroEngine rroEngine;

        protected MainHelper manager;
        private ObservableCollection<ColumnSettingViewModel> columns;
        private GridStorage storage;

        public GridController() : base()
        {
            manager = MainHelper.Instance;
        }

        public GridController(GridID gridID, LocalStorage storage) : this()
        {
            this.gridID = gridID;

            // The result is used at once for its Columns, so this constructor relies on the lookup
            // returning an object.
            this.storage = storage.GetStorageVal(gridID.ToString(), false, (GridStorage)null);

            // The settings view model gets this same collection instance, so both see identical
            // items.
            Columns = new ObservableCollection<ColumnSettingViewModel>(this.storage.Columns.Select(c =>
            {
                return new ColumnSettingViewModel(c);
            }));

            ColumnSettings = new GridColumnSettingsViewModel(columns);

            // Any change to the collection rewrites storage.Columns from the wrapped models.
            columns.CollectionChanged += Columns_CollectionChanged;
        }

        /// <summary>
        /// The constructor chain runs in this order: the parameterless one sets manager, the next
        /// loads storage and columns, the next sets the filter type and UpdateGrid, and this one
        /// adds UpdateFilters.
        /// </summary>
        public GridController(Action UpdateFilter, Action updateGrid, FilterType filterType, GridID gridID, LocalStorage storage) : this(updateGrid, filterType, gridID, storage)
        {
            UpdateFilters = UpdateFilter;
        }

        public GridController(Action updateGrid, FilterType filterType, GridID gridID, LocalStorage storage) : this(gridID, storage)
        {
            this.filterType = filterType;

            UpdateGrid = updateGrid;

            #region FilterType

            // for period
            if (this.filterType.HasFlag(FilterType.Date))
            {
                // A period already saved for this grid is reused; otherwise the current month is
                // chosen and saved. Example: in a 30-day month the range runs from the 1st at
                // midnight to the 30th at midnight, since this DateTime constructor sets no time
                // part.
                if (this.storage.PeriodIsSet)    // Якщо вже хтось задав період
                {
                    startPeriod = this.storage.StartPeriod.Value;
                    endPeriod = this.storage.EndPeriod.Value;
                }
                else   // Інакше виставляємо місяць, за яким будет фільтрувати
                {
                    int year = DateTime.Now.Year;
                    int month = DateTime.Now.Month;

                    DateTime date;

                    this.storage.StartPeriod = date = startPeriod = new DateTime(year, month, 1);
                    this.storage.EndPeriod = endPeriod = new DateTime(year, month, DateTime.DaysInMonth(year, month));
                }
            }

            // <PAYMENT TYPE>
            if (this.filterType.HasFlag(FilterType.PaymentType))
            {
                PaymentTypeCollection = new Dictionary<PaymentStatus, string>();

                // Undefined is added first under the all-types label, and the four payment
                // statuses follow with their descriptions as labels. The initial selection is the
                // first pair the dictionary enumerates.
                PaymentTypeCollection.Add(PaymentStatus.Undefined, "Всі види");
                PaymentTypeCollection.Add(PaymentStatus.PayedWithCash, PaymentStatus.PayedWithCash.GetDescription());
                PaymentTypeCollection.Add(PaymentStatus.PayedPrepayment, PaymentStatus.PayedPrepayment.GetDescription());
                PaymentTypeCollection.Add(PaymentStatus.PayedWithCard, PaymentStatus.PayedWithCard.GetDescription());
                PaymentTypeCollection.Add(PaymentStatus.PayedCombined, PaymentStatus.PayedCombined.GetDescription());

                selectedPayment = PaymentTypeCollection.FirstOrDefault();
            }

            // The three engines are resolved together when any of these flags is present, and stay
            // null otherwise.
            if (this.filterType.HasFlag(FilterType.CashRegister) || this.filterType.HasFlag(FilterType.BusinessUnit) || this.filterType.HasFlag(FilterType.User))
            {
                businessUnitEngine = ServiceLocator.Get<IBusinessUnitEngine>();
                rroEngine = ServiceLocator.Get<IRroEngine>();
                userEngine = ServiceLocator.Get<IUserEngine>();
            }

            if (this.filterType.HasFlag(FilterType.PaymentOrder))
            {
                PaymentOrdersOptions = PaymentOrderOption.GetFilterOptions();
                // Index 0 becomes the initial choice, so GetFilterOptions has to return at least
                // one option.
                selectedPaymentOrderOption = PaymentOrdersOptions[0];
            }
            #endregion
        }

        /// <summary>
        /// Turns a record into the text the search looks in; it has to be set before a non-empty
        /// SearchedQuery is applied.
        /// </summary>
        public Func<T, StringBuilder> CombineRecordDelegate { get; set; }

        public Action UpdateGrid { get; }

        public Action UpdateFilters { get; }

        public ObservableCollection<ColumnSettingViewModel> Columns
        {
            get { return columns; }
            set { SetField(ref columns, value); }
        }

        public GridColumnSettingsViewModel ColumnSettings { get; }

        public IList<T> Records
        {
            get => records;
            set
            {
                // Before a new list is assigned, the old view stops reporting cursor moves and the
                // saved position is set back to 0. Example: with a saved position of 5, a first
                // list of 10 rows puts the cursor on row 5, because no view existed yet. Any later
                // list starts at row 0.
                if (RecordsView != null && storage != null)
                {
                    RecordsView.CurrentChanged -= RecordsView_CurrentChanged;
                    storage.Position = 0;
                }

                SetField(ref records, value);
                RecordsView = CollectionViewSource.GetDefaultView(records);
            }
        }

        private void RecordsView_CurrentChanged(object sender, EventArgs e)
        {
            if (storage == null)
                return;

            // Keeps the saved position in step with the cursor, so it can be restored when records
            // are assigned again.
            storage.Position = RecordsView.CurrentPosition;
        }

        public ICollectionView RecordsView
        {
            get => recordsView;
            set
            {
                ICollectionView lastView = recordsView;

                // The handler is moved to the new view only when the view actually changes. The
                // saved position is restored only when it lies inside the list, so a saved 12 with
                // 10 records leaves the view's own cursor.
                if (SetField(ref recordsView, value))
                {
                    if (lastView != null)
                        lastView.CurrentChanged -= RecordsView_CurrentChanged;

                    if (recordsView != null)
                        recordsView.CurrentChanged += RecordsView_CurrentChanged;

                    if (storage != null && storage.Position < records.Count)
                        RecordsView.MoveCurrentToPosition(storage.Position);
                }
            }
        }

        public T CurrentRecord
        {
            // Reads the view's cursor item, so RecordsView must already be set. A null assignment
            // is ignored and leaves the cursor where it is.
            get => (T)RecordsView.CurrentItem;
            set
            {
                if (value != null)
                {
                    RecordsView.MoveCurrentTo(value);
                    OnPropertyChanged(nameof(CurrentRecord));
                }
            }
        }

        public string SearchedQuery
        {
            get { return searchedQuery; }
            set
            {
                if (SetField(ref searchedQuery, value))
                {
                    // An empty or null query removes the filter and shows every record; any other
                    // text installs TextFilterValues as the view's filter.
                    if (string.IsNullOrEmpty(searchedQuery))
                    {
                        RecordsView.Filter = null;
                        return;
                    }

                    RecordsView.Filter = TextFilterValues;
                }
            }
        }

        public DateTime StartPeriod
        {
            get { return startPeriod; }
            set
            {
                if (SetField(ref startPeriod, value))
                {
                    // The new date is saved first, then UpdateGrid runs (it must have been
                    // supplied), then UpdateFilters if present. Assigning the same value again
                    // does nothing.
                    storage.StartPeriod = startPeriod;
                    UpdateGrid();
                    UpdateFilters?.Invoke();
                }
            }
        }

        public DateTime EndPeriod
        {
            get { return endPeriod; }
            set
            {
                if (SetField(ref endPeriod, value))
                {
                    storage.EndPeriod = endPeriod;
                    UpdateGrid();
                    UpdateFilters?.Invoke();
                }
            }
        }

        #region PaymentType

        public Dictionary<PaymentStatus, string> PaymentTypeCollection { get; }

        public KeyValuePair<PaymentStatus, string> SelectedPayment
        {
            get => selectedPayment;
            set
            {
                // Only an actual change of selection calls UpdateGrid.
                if (SetField(ref selectedPayment, value))
                    UpdateGrid();
            }
        }

        #endregion

        public ObservableCollection<PaymentOrderOption> PaymentOrdersOptions { get; }

        public PaymentOrderOption SelectedPaymentOrderOption
        {
            get => selectedPaymentOrderOption;
            set
            {
                if (SetField(ref selectedPaymentOrderOption, value))
                    UpdateGrid();
            }
        }

        private bool TextFilterValues(object record)
        {
            // Matches the query anywhere in the combined text, ignoring case: the query "cash"
            // matches "Paid CASH 150". A record whose combined text is empty is excluded.
            T receipt = (T)record;
            StringBuilder sbRecord = CombineRecordDelegate(receipt);

            if (sbRecord.Length == 0)
                return false;

            if (sbRecord.ToString().IndexOf(SearchedQuery, StringComparison.OrdinalIgnoreCase) > -1)
                return true;

            return false;
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The stored list is rebuilt from the whole collection instead of being updated from
            // the event's details, so after a move it holds the models in their new order.
            storage.Columns.Clear();
            storage.Columns.AddRange(columns.Select(c => c.Model));
        }
    }
}
