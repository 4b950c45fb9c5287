/*
 * Extension that focuses a DataGrid, makes the cell at a row and column index current and opens it
 * for editing.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.Helpers.UIHelpers
{
    public static class GridHelper
    {
        public static void FocusAndEditCell(this DataGrid grid, int rowIndex, int columnIndex)
        {
            grid.Focus();
            grid.CurrentCell = new DataGridCellInfo(grid.Items[rowIndex],grid.Columns[columnIndex]);
            grid.BeginEdit();
        }
    }
}
