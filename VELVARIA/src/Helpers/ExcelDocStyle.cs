/*
 * Builds an NPOI .xlsx workbook with one sheet and a fixed set of cell styles for reports. The
 * constructor creates the workbook and sheet, sets the print orientation, then calls
 * IntitPropertyStyles. That method creates two 10-point Times New Roman fonts and builds every
 * style from them, so callers only pick a ready style for each cell. MergeHorizontalColumnsRow
 * adds merged ranges to the same sheet; callers write rows and cells through Sheet and save
 * through WorkBook.
 */
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace VELVARIA.Helpers
{
    public class ExcelDocStyle
    {
        #region Properties

        public IWorkbook WorkBook { get; set; }
        public ISheet Sheet { get; set; }
        /// <summary>
        /// Holds only the most recently merged range: each MergeHorizontalColumnsRow call replaces
        /// it, while the sheet keeps every region added.
        /// </summary>
        CellRangeAddress MergeCells { get; set; }
        IFont FontBold { get; set; }
        IFont FontNormal { get; set; }

        public ICellStyle HeaderBoldStyle { get; set; }
        
        public ICellStyle HeaderNormalStyle { get; set; }

        public ICellStyle NormalCenterStyle { get; set; }

        public ICellStyle NormalLeftSideStyle { get; set; }

        public ICellStyle ReportNameStyle { get; set; }



        /// <summary>
        /// FirstMergedLeftCellStyle has left, top and bottom borders and SecondMergedLeftCellStyle
        /// has only top and bottom, so neither draws a right edge.
        /// </summary>
        public ICellStyle FirstMergedLeftCellStyle { get; set; }

        public ICellStyle SecondMergedLeftCellStyle { get; set; }

        public ICellStyle HeaderTableStyle { get; set; }

        public ICellStyle TableDataStyle { get; set; }

        #endregion


        /// <summary>
        /// Styles are created through WorkBook, so they belong to this workbook only; IsLandscape
        /// only sets the print setup of the new sheet.
        /// </summary>
        public ExcelDocStyle(string sheetName, bool IsLandscape)
        {
            WorkBook = new XSSFWorkbook();
            Sheet = WorkBook.CreateSheet(sheetName);
            Sheet.PrintSetup.Landscape = IsLandscape;
            IntitPropertyStyles();
        }

        /// <summary>
        /// Merges columns firstColumn through secondColumn (zero-based, inclusive) within row
        /// indexRow; for example (3, 0, 4) joins A4:E4.
        /// </summary>
        public void MergeHorizontalColumnsRow(int indexRow, int firstColumn, int secondColumn)
        {
            MergeCells = new CellRangeAddress(indexRow, indexRow, firstColumn, secondColumn);
            Sheet.AddMergedRegion(MergeCells);
        }

        /// <summary>
        /// Must run after WorkBook exists; calling it again creates a second set of fonts and
        /// styles in the workbook and points the properties at them.
        /// </summary>
        public void IntitPropertyStyles()
        {
            // Both fonts are shared by several styles, so changing a font here changes every style
            // that uses it.
            FontBold = WorkBook.CreateFont();
            FontBold.FontHeightInPoints = 10;
            FontBold.FontName = "Times New Roman";
            FontBold.IsBold = true;

            FontNormal = WorkBook.CreateFont();
            FontNormal.FontHeightInPoints = 10;
            FontNormal.FontName = "Times New Roman";
            FontNormal.IsBold = false;

            HeaderBoldStyle = WorkBook.CreateCellStyle();
            HeaderBoldStyle.SetFont(FontBold);

            HeaderNormalStyle = WorkBook.CreateCellStyle();
            HeaderNormalStyle.SetFont(FontNormal);

            NormalCenterStyle = WorkBook.CreateCellStyle();
            NormalCenterStyle.Alignment = HorizontalAlignment.Center;
            NormalCenterStyle.VerticalAlignment = VerticalAlignment.Center;
            NormalCenterStyle.WrapText = true;
            NormalCenterStyle.SetFont(FontNormal);

            NormalLeftSideStyle = WorkBook.CreateCellStyle();
            NormalLeftSideStyle.Alignment = HorizontalAlignment.Left;
            NormalLeftSideStyle.VerticalAlignment = VerticalAlignment.Center;
            NormalLeftSideStyle.SetFont(FontNormal);

            ReportNameStyle = WorkBook.CreateCellStyle();
            ReportNameStyle.Alignment = HorizontalAlignment.Center;
            ReportNameStyle.VerticalAlignment = VerticalAlignment.Center;
            ReportNameStyle.WrapText = true;
            ReportNameStyle.SetFont(FontBold);

            FirstMergedLeftCellStyle = WorkBook.CreateCellStyle();
            FirstMergedLeftCellStyle.BorderLeft = BorderStyle.Thin;
            FirstMergedLeftCellStyle.BorderTop = BorderStyle.Thin;
            FirstMergedLeftCellStyle.BorderBottom = BorderStyle.Thin;

            SecondMergedLeftCellStyle = WorkBook.CreateCellStyle();
            SecondMergedLeftCellStyle.BorderTop = BorderStyle.Thin;
            SecondMergedLeftCellStyle.BorderBottom = BorderStyle.Thin;

            // HeaderTableStyle and TableDataStyle differ only in font weight: both draw thin
            // borders on all four sides, wrap text and center it both ways.
            HeaderTableStyle = WorkBook.CreateCellStyle();
            HeaderTableStyle.BorderLeft = BorderStyle.Thin;
            HeaderTableStyle.BorderRight = BorderStyle.Thin;
            HeaderTableStyle.BorderTop = BorderStyle.Thin;
            HeaderTableStyle.BorderBottom = BorderStyle.Thin;
            HeaderTableStyle.SetFont(FontBold);
            HeaderTableStyle.WrapText = true;
            HeaderTableStyle.Alignment = HorizontalAlignment.Center;
            HeaderTableStyle.VerticalAlignment = VerticalAlignment.Center;

            TableDataStyle = WorkBook.CreateCellStyle();
            TableDataStyle.BorderLeft = BorderStyle.Thin;
            TableDataStyle.BorderRight = BorderStyle.Thin;
            TableDataStyle.BorderTop = BorderStyle.Thin;
            TableDataStyle.BorderBottom = BorderStyle.Thin;
            TableDataStyle.SetFont(FontNormal);
            TableDataStyle.WrapText = true;
            TableDataStyle.Alignment = HorizontalAlignment.Center;
            TableDataStyle.VerticalAlignment = VerticalAlignment.Center;
        }
    }
}
