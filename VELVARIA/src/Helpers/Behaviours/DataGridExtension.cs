/*
 * Attached properties that let a view model drive a DataGrid: LoadGridCommand runs a command with
 * the grid, UserSelectedCell moves editing into a chosen cell, and ColumnSettings keeps an
 * ObservableCollection<ColumnSettingViewModel> in step with the grid's named columns. When
 * settings are assigned, each column with a header and a ColumnName gets a setting, found by name
 * or newly added, and its Visibility and Width are bound two-way to it. Settings that match no
 * column are then removed. ActualWidth changes flow back through ColumnWidthPropertyChanged, which
 * finds settings in the static _columnSettings, the collection most recently assigned to any grid.
 * DataGridColumnExtension supplies the per-column ColumnName and AlwaysVisible values read during
 * this sync.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VELVARIA.Helpers.Behaviours
{
    public static class DataGridExtension
    {
        public static readonly DependencyProperty LoadGridCommandProperty = DependencyProperty.RegisterAttached("LoadGridCommand", typeof(ICommand),
                                                            typeof(DataGridExtension),
                                                            new FrameworkPropertyMetadata(null, GridChanges));

        public static ICommand GetLoadGridCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(LoadGridCommandProperty);
        }

        public static void SetLoadGridCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(LoadGridCommandProperty, value);
        }

        /// <summary>
        /// Runs whenever LoadGridCommand changes, including its first assignment from XAML, and
        /// executes the command with the grid itself as the parameter. A null command is skipped,
        /// and the target must be a DataGrid or the cast fails.
        /// </summary>
        private static void GridChanges(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid targetGrid = (DataGrid)d;
            var command = targetGrid.GetValue(LoadGridCommandProperty) as ICommand;
            command?.Execute(targetGrid);
        }


        #region UserSelectedCell
        /// <summary>
        /// (-1, -1) is the default and means "nothing selected". The callback only fires when the
        /// tuple actually changes, so assigning the same (row, column) again does not refocus the
        /// cell.
        /// </summary>
        public static readonly DependencyProperty UserSelectedCellProperty =
            DependencyProperty.RegisterAttached("UserSelectedCell", typeof((int, int)), typeof(DataGridExtension), 
            new PropertyMetadata((-1, -1), OnUserSelectedCellChanged));
        public static (int, int) GetUserSelectedCell(DependencyObject obj)
        {
            return ((int, int))obj.GetValue(UserSelectedCellProperty);
        }

        public static void SetUserSelectedCell(DependencyObject obj, (int, int) value)
        {
            obj.SetValue(UserSelectedCellProperty, value);
        }

        private static void OnUserSelectedCellChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataGrid = (DataGrid)d;
            // Both values are zero-based indexes into Items and Columns. For example, (2, 0) edits
            // the first column of the third item, and an index outside either range throws.
            var val = ((int row, int column))e.NewValue;
            if (val == (-1, -1))
                return;
            // The grid takes focus first, the current cell is set to the item/column pair, and
            // only then does BeginEdit open the editor on that cell.
            dataGrid.Focus();
            dataGrid.CurrentCell = new(dataGrid.Items[val.row], dataGrid.Columns[val.column]);
            dataGrid.BeginEdit();
        }
        #endregion

        #region Column Settings
        public static readonly DependencyProperty ColumnSettingsProperty =
            DependencyProperty.RegisterAttached("ColumnSettings", typeof(ObservableCollection<ColumnSettingViewModel>), typeof(DataGridExtension),
            new PropertyMetadata(null, OnColumnSettingsChanged));

        public static ObservableCollection<ColumnSettingViewModel> GetColumnSettings(DependencyObject obj)
        {
            return (ObservableCollection<ColumnSettingViewModel>)obj.GetValue(ColumnSettingsProperty);
        }
        public static void SetColumnSettings(DependencyObject obj, ObservableCollection<ColumnSettingViewModel> value)
        {
            obj.SetValue(ColumnSettingsProperty, value);
        }
        /// <summary>
        /// The stored settings become the source of the two-way bindings, so a restored Visible or
        /// Width is pushed into the column as soon as it is bound. Later edits to either side flow
        /// back.
        /// </summary>
        private static void OnColumnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
                return;
            var dataGrid = (DataGrid)d;
            var columnSettings = (ObservableCollection<ColumnSettingViewModel>)e.NewValue;
            _columnSettings = columnSettings;
            var gridColumnNames = new HashSet<string>();

            foreach (DataGridColumn column in dataGrid.Columns)
            {
                // ColumnName defaults to an empty string, so columns without one fail the blank
                // check and get no setting.
                var colname = column.GetValue(DataGridColumnExtension.ColumnNameProperty).ToString();
                if (column.Header != null && !string.IsNullOrWhiteSpace(colname))
                {
                    gridColumnNames.Add(colname);
                    var setting = columnSettings.FirstOrDefault(s => s.Name == colname);
                    var header = column.Header as FrameworkElement;
                    // A FrameworkElement header's Name is turned into readable text: "_" becomes a
                    // space and the words comma, number, slash and dot become symbols. For
                    // example, "Price_slash_unit" becomes "Price slash unit" and then "Price /
                    // unit". Any other header uses its ToString().
                    var displayname = header is not null ? header.Name.Replace("_", " ").Replace("comma", ",").Replace("number", "№").Replace("slash", "/").Replace("dot", ".") : column.Header.ToString();
                    var alwaysvisible = !(bool)column.GetValue(DataGridColumnExtension.AlwaysVisible);
                    if (setting == null)
                    {
                        // A column with no stored setting gets a new one named after it, seeded
                        // with the column's current visibility, and it is appended to the shared
                        // collection.
                        setting = new(new(colname) { Visible = column.Visibility == Visibility.Visible }) { };

                        columnSettings.Add(setting);
                    }

                    // A Grid header is remembered so that ColumnWidthPropertyChanged can resize it
                    // to match the column.
                    if (column.Header is Grid g)
                    {
                        setting.GridPanel = g;
                    }
                    setting.AlwaysVisible = alwaysvisible;
                    setting.DisplayName = displayname;
                    Binding visibilitybinding = new Binding("Visible")
                    {
                        Converter = new BooleanToVisibilityConverter(),
                        Source = setting,
                        Mode = BindingMode.TwoWay,
                    };
                    BindingOperations.SetBinding(column, DataGridColumn.VisibilityProperty, visibilitybinding);
                    // Only resizable columns get width tracking and a width binding. Fixed columns
                    // keep their own width.
                    if (column.CanUserResize)
                    {
                        pd.AddValueChanged(column, ColumnWidthPropertyChanged);
                        // A stored width of zero or below is replaced by 0.7 before binding, so
                        // the first width pushed to the column is always positive.
                        if (setting.Width <= 0)
                        {
                            setting.Width = 0.7;
                        }
                        Binding widthbinding = new("Width")
                        {
                            Converter = new ValueConverters.DoubleToDataGridLength(),
                            Source = setting,
                            Mode = BindingMode.TwoWay
                        };
                        BindingOperations.SetBinding(column, DataGridColumn.WidthProperty, widthbinding);
                    }
                }
            }
            // Names are matched against those collected in the loop above. Matches are gathered
            // into a list first, then removed, so the observable collection is not modified while
            // the query over it is running.
            var toremove = columnSettings.Where(s => !gridColumnNames.Contains(s.Name)).ToList();
            for (int i = toremove.Count - 1; i >= 0; i--)
            {
                columnSettings.Remove(toremove[i]);
            }
        }
        /// <summary>
        /// Static, so it is shared by every grid and holds whichever collection
        /// OnColumnSettingsChanged saw last.
        /// </summary>
        private static ObservableCollection<ColumnSettingViewModel> _columnSettings = null;
        /// <summary>
        /// Descriptor for DataGridColumn.ActualWidth, used to subscribe to width changes of
        /// individual columns.
        /// </summary>
        public static PropertyDescriptor pd = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
        /// <summary>
        /// Called on each ActualWidth change of a tracked column. The matching setting, found by
        /// ColumnName, gets the column's numeric Width, and a remembered header Grid is sized and
        /// capped to the rendered ActualWidth.
        /// </summary>
        private static void ColumnWidthPropertyChanged(object sender, EventArgs e)
        {
            DataGridColumn column = sender as DataGridColumn;
            var colname = column.GetValue(DataGridColumnExtension.ColumnNameProperty).ToString();
            if (_columnSettings is not null)
            {
                var setting = _columnSettings.Where(s => s.Name == colname).FirstOrDefault();
                if (setting is not null)
                {
                    if (setting.GridPanel is not null)
                    {
                        setting.GridPanel.Width = column.ActualWidth;
                        setting.GridPanel.MaxWidth = column.ActualWidth;
                    }
                    setting.Width = column.Width.Value;
                }
            }
        }


        #endregion
    }
    /// <summary>
    /// Per-column attached values read by DataGridExtension: ColumnName keys the setting, with an
    /// empty default that opts the column out. AlwaysVisible defaults to false.
    /// </summary>
    public static class DataGridColumnExtension
    {
        public static readonly DependencyProperty ColumnNameProperty =
            DependencyProperty.RegisterAttached("ColumnName", typeof(string), typeof(DataGridColumnExtension),
            new PropertyMetadata(""));

        public static string GetColumnName(DependencyObject obj)
        {
            return (string)obj.GetValue(ColumnNameProperty);
        }
        public static void SetColumnName(DependencyObject obj, string value)
        {
            obj.SetValue(ColumnNameProperty, value);
        }

        public static readonly DependencyProperty AlwaysVisible =
        DependencyProperty.RegisterAttached("AlwaysVisible", typeof(bool), typeof(DataGridColumnExtension), new PropertyMetadata(false));

        public static bool GetAlwaysVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(AlwaysVisible);
        }

        public static void SetAlwaysVisible(DependencyObject obj, bool value)
        {
            obj.SetValue(AlwaysVisible, value);
        }

    }
}
