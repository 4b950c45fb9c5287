/*
 * Presents an array of text lines as a read-only NPOI sheet, so code written against ISheet can
 * read a CSV file row by row. The sheet keeps the lines and its workbook link. For an index inside
 * the file, GetRow wraps that index in a VELVARIARow pointing back at this sheet. Callers must
 * loop by index from FirstRowNum to LastRowNum and check PhysicalNumberOfRows for the empty case,
 * because enumerating the sheet throws.
 */
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System;
using System.Collections.Generic;

namespace VELVARIA.Helpers.Import
{
    /// <summary>
    /// The single sheet of a VELVARIACSVWorkbook: one row per line of the file, row 0 being the
    /// header. Only the row count, the row bounds, GetRow and Workbook work; the rest of ISheet
    /// throws NotSupportedException.
    /// </summary>
    public class VELVARIASheet : ISheet
    {
        /// <summary>
        /// Each element is one row's raw text, indexed by row number; never null after
        /// construction.
        /// </summary>
        internal string[] lines;
        /// <summary>
        /// Used here only to answer Workbook.
        /// </summary>
        internal VELVARIACSVWorkbook parent;

        public VELVARIASheet(string[] lines, VELVARIACSVWorkbook parent)
        {
            // A null array becomes empty, so PhysicalNumberOfRows gives 0 and GetRow gives null
            // for every index instead of throwing.
            this.lines = lines ?? new string[0];
            this.parent = parent;
        }

        /// <summary>
        /// Counts every line, the header included: a header and two records give 3.
        /// </summary>
        public int PhysicalNumberOfRows => lines.Length;

        public int FirstRowNum => 0;

        /// <summary>
        /// Clamped to 0 for an empty file, which makes it equal to the one-line case. With 3 lines
        /// it is 2; with 1 or 0 lines it is 0, so check PhysicalNumberOfRows to tell these apart.
        /// </summary>
        public int LastRowNum => Math.Max(lines.Length - 1, 0);

        /// <summary>
        /// Returns the workbook given to the constructor, which does not check it for null.
        /// </summary>
        public IWorkbook Workbook => parent;

        /// <summary>
        /// A new row over line rownum each call; null outside the file.
        /// </summary>
        public IRow GetRow(int rownum)
        {
            // Checked against lines.Length rather than LastRowNum, so on an empty sheet GetRow(0)
            // is null although LastRowNum is 0.
            if (rownum < 0 || rownum >= lines.Length)
            {
                return null;
            }
            // Rows are not cached: two calls for the same index give distinct objects, so compare
            // rows by RowNum, not by reference.
            return new VELVARIARow(this) { RowNum = rownum };
        }

        #region Not supported

        /// <summary>
        /// Setters throw as well as getters, so even assigning a default such as DefaultColumnWidth
        /// fails on this sheet.
        /// </summary>
        public bool ForceFormulaRecalculation { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public double DefaultColumnWidth { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public short DefaultRowHeight { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public float DefaultRowHeightInPoints { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool HorizontallyCenter { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool VerticallyCenter { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Merged-region queries throw rather than reporting none, so a reader that looks for
        /// merged cells before reading must skip that check here.
        /// </summary>
        public int NumMergedRegions { get => throw new NotSupportedException(); }
        public List<CellRangeAddress> MergedRegions { get => throw new NotSupportedException(); }
        public bool DisplayZeros { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool Autobreaks { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool DisplayGuts { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool FitToPage { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool RowSumsBelow { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool RowSumsRight { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool IsPrintGridlines { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool IsPrintRowAndColumnHeadings { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public IPrintSetup PrintSetup { get => throw new NotSupportedException(); }
        public IHeader Header { get => throw new NotSupportedException(); }
        public IFooter Footer { get => throw new NotSupportedException(); }
        /// <summary>
        /// Protection state cannot be read, not even as false.
        /// </summary>
        public bool Protect { get => throw new NotSupportedException(); }
        public bool ScenarioProtect { get => throw new NotSupportedException(); }
        public short TabColorIndex { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public IDrawing DrawingPatriarch { get => throw new NotSupportedException(); }
        public short TopRow { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public short LeftCol { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public PaneInformation PaneInformation { get => throw new NotSupportedException(); }
        public bool DisplayGridlines { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool DisplayFormulas { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool DisplayRowColHeadings { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public bool IsActive { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public int[] RowBreaks { get => throw new NotSupportedException(); }
        public int[] ColumnBreaks { get => throw new NotSupportedException(); }
        /// <summary>
        /// SheetName has no value, so code that names or logs the sheet must get the name another
        /// way.
        /// </summary>
        public string SheetName { get => throw new NotSupportedException(); }
        public bool IsSelected { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public ISheetConditionalFormatting SheetConditionalFormatting { get => throw new NotSupportedException(); }
        public bool IsRightToLeft { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public CellRangeAddress RepeatingRows { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public CellRangeAddress RepeatingColumns { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public CellAddress ActiveCell { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Rows come only from the file's lines; creating, removing or copying one throws, which
        /// keeps the row set fixed.
        /// </summary>
        public IRow CreateRow(int rownum) => throw new NotSupportedException();
        public void RemoveRow(IRow row) => throw new NotSupportedException();
        public void SetColumnHidden(int columnIndex, bool hidden) => throw new NotSupportedException();
        public bool IsColumnHidden(int columnIndex) => throw new NotSupportedException();
        public IRow CopyRow(int sourceIndex, int targetIndex) => throw new NotSupportedException();
        public IComment CopyComment(ICell sourceCell, ICell targetCell) => throw new NotSupportedException();
        /// <summary>
        /// Column widths and styles are not kept, so a reader cannot size columns from this sheet.
        /// </summary>
        public void SetColumnWidth(int columnIndex, double width) => throw new NotSupportedException();
        public double GetColumnWidth(int columnIndex) => throw new NotSupportedException();
        public double GetColumnWidthInPixels(int columnIndex) => throw new NotSupportedException();
        public ICellStyle GetColumnStyle(int column) => throw new NotSupportedException();
        /// <summary>
        /// Adding, validating or removing merged regions throws, just as reading them does.
        /// </summary>
        public int AddMergedRegion(CellRangeAddress region) => throw new NotSupportedException();
        public int AddMergedRegionUnsafe(CellRangeAddress region) => throw new NotSupportedException();
        public void ValidateMergedRegions() => throw new NotSupportedException();
        public void RemoveMergedRegion(int index) => throw new NotSupportedException();
        public void RemoveMergedRegions(IList<int> indices) => throw new NotSupportedException();
        public CellRangeAddress GetMergedRegion(int index) => throw new NotSupportedException();
        /// <summary>
        /// Enumeration throws as soon as GetEnumerator is called, so a foreach over the sheet fails
        /// before its first row; walk indexes with GetRow instead.
        /// </summary>
        public System.Collections.IEnumerator GetRowEnumerator() => throw new NotSupportedException();
        public System.Collections.IEnumerator GetEnumerator() => throw new NotSupportedException();
        /// <summary>
        /// Print margins, protection and zoom are sheet settings the lines do not carry.
        /// </summary>
        public double GetMargin(MarginType margin) => throw new NotSupportedException();
        public void SetMargin(MarginType margin, double size) => throw new NotSupportedException();
        public void ProtectSheet(string password) => throw new NotSupportedException();
        public void SetZoom(int numerator, int denominator) => throw new NotSupportedException();
        public void SetZoom(int scale) => throw new NotSupportedException();
        public void ShowInPane(int toprow, int leftcol) => throw new NotSupportedException();
        /// <summary>
        /// Rows cannot be shifted; their order is the fixed order of lines.
        /// </summary>
        public void ShiftRows(int startRow, int endRow, int n) => throw new NotSupportedException();
        public void ShiftRows(int startRow, int endRow, int n, bool copyRowHeight, bool resetOriginalRowHeight) => throw new NotSupportedException();
        /// <summary>
        /// Panes, breaks and active cell ranges are view settings, and all of them throw.
        /// </summary>
        public void CreateFreezePane(int colSplit, int rowSplit, int leftmostColumn, int topRow) => throw new NotSupportedException();
        public void CreateFreezePane(int colSplit, int rowSplit) => throw new NotSupportedException();
        public void CreateSplitPane(int xSplitPos, int ySplitPos, int leftmostColumn, int topRow, PanePosition activePane) => throw new NotSupportedException();
        public bool IsRowBroken(int row) => throw new NotSupportedException();
        public void RemoveRowBreak(int row) => throw new NotSupportedException();
        public void SetActiveCellRange(int firstRow, int lastRow, int firstColumn, int lastColumn) => throw new NotSupportedException();
        public void SetActiveCellRange(List<CellRangeAddress8Bit> cellranges, int activeRange, int activeRow, int activeColumn) => throw new NotSupportedException();
        public void SetColumnBreak(int column) => throw new NotSupportedException();
        public void SetRowBreak(int row) => throw new NotSupportedException();
        public bool IsColumnBroken(int column) => throw new NotSupportedException();
        public void RemoveColumnBreak(int column) => throw new NotSupportedException();
        /// <summary>
        /// Row and column grouping throws, and so does GetColumnOutlineLevel below.
        /// </summary>
        public void SetColumnGroupCollapsed(int columnNumber, bool collapsed) => throw new NotSupportedException();
        public void GroupColumn(int fromColumn, int toColumn) => throw new NotSupportedException();
        public void UngroupColumn(int fromColumn, int toColumn) => throw new NotSupportedException();
        public void GroupRow(int fromRow, int toRow) => throw new NotSupportedException();
        public void UngroupRow(int fromRow, int toRow) => throw new NotSupportedException();
        public void SetRowGroupCollapsed(int row, bool collapse) => throw new NotSupportedException();
        public void SetDefaultColumnStyle(int column, ICellStyle style) => throw new NotSupportedException();
        /// <summary>
        /// Auto-sizing is not supported, because the sheet measures no cell widths.
        /// </summary>
        public void AutoSizeColumn(int column) => throw new NotSupportedException();
        public void AutoSizeColumn(int column, bool useMergedCells) => throw new NotSupportedException();
        public void AutoSizeRow(int row) => throw new NotSupportedException();
        public void AutoSizeRow(int row, bool useMergedCells) => throw new NotSupportedException();
        /// <summary>
        /// Asking for a cell comment throws rather than returning null, and the drawing layer is
        /// absent.
        /// </summary>
        public IComment GetCellComment(int row, int column) => throw new NotSupportedException();
        public IComment GetCellComment(CellAddress ref1) => throw new NotSupportedException();
        public Dictionary<CellAddress, IComment> GetCellComments() => throw new NotSupportedException();
        public IDrawing CreateDrawingPatriarch() => throw new NotSupportedException();
        public void SetActive(bool value) => throw new NotSupportedException();
        /// <summary>
        /// Array formulas can be neither set nor removed; the lines are plain text.
        /// </summary>
        public ICellRange<ICell> SetArrayFormula(string formula, CellRangeAddress range) => throw new NotSupportedException();
        public ICellRange<ICell> RemoveArrayFormula(ICell cell) => throw new NotSupportedException();
        public bool IsMergedRegion(CellRangeAddress mergedRegion) => throw new NotSupportedException();
        /// <summary>
        /// Data validation and auto-filter throw, for reading and writing alike.
        /// </summary>
        public IDataValidationHelper GetDataValidationHelper() => throw new NotSupportedException();
        public List<IDataValidation> GetDataValidations() => throw new NotSupportedException();
        public void AddValidationData(IDataValidation dataValidation) => throw new NotSupportedException();
        public void RemoveDataValidation(IDataValidation dataValidation) => throw new NotSupportedException();
        public IAutoFilter SetAutoFilter(CellRangeAddress range) => throw new NotSupportedException();
        /// <summary>
        /// The sheet cannot be copied inside a workbook or into another one; CopyTo below throws
        /// too.
        /// </summary>
        public ISheet CopySheet(string Name) => throw new NotSupportedException();
        public ISheet CopySheet(string Name, bool copyStyle) => throw new NotSupportedException();
        public int GetColumnOutlineLevel(int columnIndex) => throw new NotSupportedException();
        /// <summary>
        /// IsDate1904 throws, so a caller converting date serial numbers must choose the date
        /// system itself.
        /// </summary>
        public bool IsDate1904() => throw new NotSupportedException();
        /// <summary>
        /// Hyperlinks cannot be read, either singly or as a list.
        /// </summary>
        public IHyperlink GetHyperlink(int row, int column) => throw new NotSupportedException();
        public IHyperlink GetHyperlink(CellAddress addr) => throw new NotSupportedException();
        public List<IHyperlink> GetHyperlinkList() => throw new NotSupportedException();
        public void CopyTo(IWorkbook dest, string name, bool copyStyle, bool keepFormulas) => throw new NotSupportedException();
        /// <summary>
        /// The explicit generic enumerator throws too, so LINQ over the sheet as
        /// IEnumerable&lt;IRow&gt; fails just as foreach does.
        /// </summary>
        IEnumerator<IRow> IEnumerable<IRow>.GetEnumerator() => throw new NotSupportedException();

        #endregion
    }
}
