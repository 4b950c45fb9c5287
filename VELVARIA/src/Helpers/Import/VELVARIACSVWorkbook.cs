/*
 * Reads a tab- or semicolon-separated text file into memory and exposes it to NPOI-based import
 * code as a workbook with a single sheet. The constructor reads every line up front and takes the
 * field count of the first line as RealHeaderCount. It rejects a file whose first line has no
 * separator. GetSheetAt lazily wraps the stored lines in one VELVARIASheet that receives this
 * workbook as its parent, and rows built from that sheet read RealHeaderCount back to bound their
 * cell enumeration. Apart from NumberOfSheets, GetSheetAt and Dispose, the IWorkbook members
 * throw, so this object only supports reading.
 */
using NPOI.SS.Formula.UDF;
using NPOI.SS.UserModel;
using VELVARIA.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VELVARIA.Helpers.Import
{
    /// <summary>
    /// Presents a delimited text file through NPOI's IWorkbook interface. Data is reachable only
    /// through GetSheetAt and the row and cell objects below it, never through styles, names or
    /// writing.
    /// </summary>
    public class VELVARIACSVWorkbook : NPOI.SS.UserModel.IWorkbook
    {
        /// <summary>
        /// Number of lines read so far. It is used only in the constructor, where zero marks the
        /// line being read as the header.
        /// </summary>
        private int rowsCnt;
        /// <summary>
        /// Every line of the file in order, with the header at index 0. It is assigned once the
        /// whole stream has been read, and it is handed to the sheet created in GetSheetAt.
        /// </summary>
        private string[] lines;
        /// <summary>
        /// The single sheet returned by GetSheetAt. It is created on first request and reused
        /// afterwards.
        /// </summary>
        private ISheet sheet0;

        /// <summary>
        /// Number of fields in the header line after splitting on tab and semicolon. It is at least
        /// 2 for any non-empty file and stays 0 when the file has no lines. Rows use it to decide
        /// how many cells to visit, whatever the length of their own line.
        /// </summary>
        internal int RealHeaderCount;
        /// <summary>
        /// Reads the whole stream at once. Disposing the StreamReader at the end of the using block
        /// also closes fileStream, so the caller cannot read from that stream afterwards.
        /// </summary>
        public VELVARIACSVWorkbook(FileStream fileStream)
        {
            rowsCnt = 0;
            List<string> _lines = new List<string>();
            // Decodes with code page 1251. This StreamReader overload still switches to UTF-8 or
            // UTF-16 when the file starts with a matching byte-order mark.
            using (StreamReader sr = new StreamReader(fileStream, Encoding.GetEncoding(1251)))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (rowsCnt == 0)
                    {
                        // Only the first line is validated. Both separators count, so a header
                        // such as Name;Qty<TAB>Price splits into three fields and RealHeaderCount
                        // becomes 3.
                        string[] capss = line.Split('\t', ';');
                        // Split never returns null, so the length is the real test. A header with
                        // no tab or semicolon gives a single field, and the import stops with a
                        // BaseMessageException that names the file.
                        if (capss == null || capss.Length < 2)
                        {
                            throw new BaseMessageException("Не вдалося розпізнати заголовок, файл не містить розділювачів 'TAB' або ';'. Назва файлу " + fileStream.Name);
                        }
                        RealHeaderCount = capss.Length;
                    }

                    // The header line is stored too, so data rows start at index 1 of lines. Later
                    // lines are kept as they are, with no check on their field count.
                    _lines.Add(line);

                    rowsCnt++;




                }
                // Assigned only after the loop finishes, so if the header check throws, no lines
                // are kept.
                lines = _lines.ToArray();
            }
        }

        /// <summary>
        /// Releases the stored lines and the cached sheet; the sheet is disposed only when it
        /// implements IDisposable. Close throws, so Dispose is the way to release this workbook.
        /// </summary>
        public void Dispose()
        {
            if (lines != null)
            {
                lines = null;
            }
            if (sheet0 != null)
            {
                if (sheet0 is System.IDisposable)
                {
                    (sheet0 as System.IDisposable).Dispose();
                }
                sheet0 = null;
            }
        }



        #region IWorkbook 

        public int ActiveSheetIndex
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int FirstVisibleTab
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Always one sheet, holding the whole file.
        /// </summary>
        public int NumberOfSheets
        {
            get
            {
                return 1;
            }
        }

        public short NumberOfFonts
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int NumCellStyles
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int NumberOfNames
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public MissingCellPolicy MissingCellPolicy
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public bool IsHidden
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        public NPOI.SS.SpreadsheetVersion SpreadsheetVersion
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int AddPicture(byte[] pictureData, PictureType format)
        {
            throw new NotImplementedException();
        }

        public void AddToolPack(UDFFinder toopack)
        {
            throw new NotImplementedException();
        }

        public ISheet CloneSheet(int sheetNum)
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        public ICellStyle CreateCellStyle()
        {
            throw new NotImplementedException();
        }

        public IDataFormat CreateDataFormat()
        {
            throw new NotImplementedException();
        }

        public IFont CreateFont()
        {
            throw new NotImplementedException();
        }

        public IName CreateName()
        {
            throw new NotImplementedException();
        }

        public ISheet CreateSheet()
        {
            throw new NotImplementedException();
        }

        public ISheet CreateSheet(string sheetname)
        {
            throw new NotImplementedException();
        }

        public IFont FindFont(short boldWeight, short color, short fontHeight, string name, bool italic, bool strikeout, FontSuperScript typeOffset, FontUnderlineType underline)
        {
            throw new NotImplementedException();
        }

        public IFont FindFont(bool bold, short color, short fontHeight, string name, bool italic, bool strikeout, FontSuperScript typeOffset, FontUnderlineType underline)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Enumerating the workbook throws, so sheets must be fetched through GetSheetAt.
        /// </summary>
        public IEnumerator<ISheet> GetEnumerator()
        {
            throw new NotImplementedException();
        }

        public IList<IName> GetAllNames()
        {
            throw new NotImplementedException();
        }

        public IList GetAllPictures()
        {
            throw new NotImplementedException();
        }

        public ICellStyle GetCellStyleAt(int idx)
        {
            throw new NotImplementedException();
        }

        public ICreationHelper GetCreationHelper()
        {
            throw new NotImplementedException();
        }

        public IFont GetFontAt(short idx)
        {
            throw new NotImplementedException();
        }

        public IName GetName(string name)
        {
            throw new NotImplementedException();
        }

        public IName GetNameAt(int nameIndex)
        {
            throw new NotImplementedException();
        }

        public int GetNameIndex(string name)
        {
            throw new NotImplementedException();
        }

        public IList<IName> GetNames(string name)
        {
            throw new NotImplementedException();
        }

        public string GetPrintArea(int sheetIndex)
        {
            throw new NotImplementedException();
        }

        public ISheet GetSheet(string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The index is ignored. Any value returns the same sheet, built from all lines with this
        /// workbook as its parent.
        /// </summary>
        public ISheet GetSheetAt(int index)
        {
            if (sheet0 == null)
            {
                sheet0 = new VELVARIASheet(lines, this);
            }
            return sheet0;
        }

        public int GetSheetIndex(string name)
        {
            throw new NotImplementedException();
        }

        public int GetSheetIndex(ISheet sheet)
        {
            throw new NotImplementedException();
        }

        public string GetSheetName(int sheet)
        {
            throw new NotImplementedException();
        }

        public bool IsDate1904()
        {
            throw new NotImplementedException();
        }

        public bool IsSheetHidden(int sheetIx)
        {
            throw new NotImplementedException();
        }

        public bool IsSheetVeryHidden(int sheetIx)
        {
            throw new NotImplementedException();
        }

        public int LinkExternalWorkbook(string name, IWorkbook workbook)
        {
            throw new NotImplementedException();
        }

        public void RemoveName(int index)
        {
            throw new NotImplementedException();
        }

        public void RemoveName(string name)
        {
            throw new NotImplementedException();
        }

        public void RemoveName(IName name)
        {
            throw new NotImplementedException();
        }

        public void RemovePrintArea(int sheetIndex)
        {
            throw new NotImplementedException();
        }

        public void RemoveSheetAt(int index)
        {
            throw new NotImplementedException();
        }

        public void SetActiveSheet(int sheetIndex)
        {
            throw new NotImplementedException();
        }

        public void SetPrintArea(int sheetIndex, string reference)
        {
            throw new NotImplementedException();
        }

        public void SetPrintArea(int sheetIndex, int startColumn, int endColumn, int startRow, int endRow)
        {
            throw new NotImplementedException();
        }

        public void SetSelectedTab(int index)
        {
            throw new NotImplementedException();
        }

        public void SetSheetHidden(int sheetIx, SheetState hidden)
        {
            throw new NotImplementedException();
        }

        public void SetSheetHidden(int sheetIx, int hidden)
        {
            throw new NotImplementedException();
        }

        public void SetSheetName(int sheet, string name)
        {
            throw new NotImplementedException();
        }

        public void SetSheetOrder(string sheetname, int pos)
        {
            throw new NotImplementedException();
        }

        public void Write(Stream stream)
        {
            throw new NotImplementedException();
        }

        public void Write(Stream stream, bool leaveOpen)
        {
            throw new NotSupportedException();
        }


        #endregion
    }
}
