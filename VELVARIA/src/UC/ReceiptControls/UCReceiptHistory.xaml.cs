/*
 * Receipt history table that exposes filter, sort, view and copy commands as dependency properties
 * for the parent to bind. Filter changes and the reset button notify the filter command and then
 * ask a ReceiptHistoryViewModel DataContext to update its search field. Sort buttons are kept in a
 * list so that choosing one resets the others before the sort command runs.
 */
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.UC.ReceiptControls
{
    public partial class UCReceiptHistory : UserControl
    {
        /// <summary>
        /// All column sort buttons; used to clear the other columns when one changes state.
        /// </summary>
        private List<SortButton> SortButtons;
        public UCReceiptHistory()
        {
            InitializeComponent();
            SortButtons = new List<SortButton>() { DateTimeSort, SortCashier, SortComment, SortDiscount, SortFiscalNumber, SortGO, SortLocalNumber, SortSum , SortTypes } ;
            // The copy button of a fiscal-number cell puts that number on the clipboard.
            CopyFnCmdProperty = new RelayCommand(fn => Clipboard.SetText(fn?.ToString() ?? string.Empty));
        }
        /// <summary>
        /// Registered ahead of its wrapper property; null until the parent binds it.
        /// </summary>
        public static readonly DependencyProperty ViewDocumentCommandProperty = DependencyProperty.Register("ViewDocumentCommand", typeof(ICommand), typeof(UCReceiptHistory), new PropertyMetadata(null));

        public ICommand OnFilterChangedCommand
        {
            get { return (ICommand)GetValue(OnFilterChangedCommandProperty); }
            set { SetValue(OnFilterChangedCommandProperty, value); }
        }
        public static readonly DependencyProperty OnFilterChangedCommandProperty =
            DependencyProperty.Register("OnFilterChangedCommand", typeof(ICommand), typeof(UCReceiptHistory), new PropertyMetadata(null));

        public ICommand OnSortChangedCommand
        {
            get { return (ICommand)GetValue(OnSortChangedCommandProperty); }
            set { SetValue(OnSortChangedCommandProperty, value); }
        }
        public static readonly DependencyProperty OnSortChangedCommandProperty =
            DependencyProperty.Register("OnSortChangedCommand", typeof(ICommand), typeof(UCReceiptHistory), new PropertyMetadata(null));
        public ICommand CopyFnCmdProperty
        {
            get { return (ICommand)GetValue(CopyFnCmdPropertyProperty); }
            set { SetValue(CopyFnCmdPropertyProperty, value); }
        }
        public static readonly DependencyProperty CopyFnCmdPropertyProperty =
            DependencyProperty.Register("CopyFnCmdProperty", typeof(ICommand), typeof(UCReceiptHistory), new PropertyMetadata(null));



        public ICommand ViewDocumentCommand
        {
            get { return (ICommand)GetValue(ViewDocumentCommandProperty); }
            set { SetValue(ViewDocumentCommandProperty, value); }
        }

        public void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = sender as DataGridRow;
            // The row's DataContext, the receipt shown in it, is the command parameter; without a
            // bound command a double click does nothing.
            ViewDocumentCommand?.Execute(row.DataContext);

        }
        private void Filter_OnFilterPropetyChanged(object sender, List<string> obj)
        {
            // The command gets the FilterBox that raised the change and the list of changes; the
            // search field is updated after it runs.
            OnFilterChangedCommand?.Execute( new FilterBox.FilterBoxChange { FilterBox = (FilterBox)sender, Changes = obj });
            if (DataContext is ReceiptHistoryViewModel vm)
            {
                vm.UpdateSearchField();
            }
        }

        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each filter goes back to its default all option; FilterFiscalNumberRro is reset
            // along with the others.
            this.FilterBusinessUnit.ResetByDefaultAllOption();
            this.FilterCashierName.ResetByDefaultAllOption();
            this.FilterComment.ResetByDefaultAllOption();
            this.FilterDiscount.ResetByDefaultAllOption();
            this.FilterFiscalNumber.ResetByDefaultAllOption();
            this.FilterLocalNumber.ResetByDefaultAllOption();
            this.FilterSums.ResetByDefaultAllOption();
            this.FilterTypeName.ResetByDefaultAllOption();
            this.FilterFiscalNumberRro.ResetByDefaultAllOption();
            if (DataContext is ReceiptHistoryViewModel vm)
            {
                vm.UpdateSearchField();
            }
        }

        private void SortButton_OnSortStateChanged(SortButton.SortOption sortOption)
        {
            foreach (var sortButton in SortButtons)
            {
                // Buttons are matched by Name, so every other button returns to its default state
                // and only one column shows a sort at a time.
                if (sortButton.Name != sortOption.Name)
                {
                    sortButton.SetDefaultState();
                }
            }
            OnSortChangedCommand?.Execute(sortOption);
        }
    }
}
