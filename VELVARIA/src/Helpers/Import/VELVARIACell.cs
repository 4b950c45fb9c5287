/*
 * Holds the text of one field of a delimited line for the import readers. VELVARIARow owns a
 * single instance of this class and rewrites its value through SetValue each time a different
 * position is requested, so one object stands for every cell of the row in turn. The text is read
 * back with ToString or the public value field. Every ICell member in the NotImplemented region
 * throws, including StringCellValue and CellType.
 */
using NPOI.SS.UserModel;

namespace VELVARIA.Helpers.Import
{
    /// <summary>
    /// Carries no column index, type or style of its own; only its current string is meaningful.
    /// </summary>
    public class VELVARIACell : NPOI.SS.UserModel.ICell
    {
        /// <summary>
        /// The row that created this cell and that updates its value.
        /// </summary>
        private VELVARIARow parent;
        public VELVARIACell(VELVARIARow _parent)
        {
            parent=_parent;
           
        }
        /// <summary>
        /// Current field text. The row sets it to an empty string for positions outside its line,
        /// so it is not null once the row's constructor has run. It changes whenever the owning row
        /// is asked for another position.
        /// </summary>
        public string value;


        /// <summary>
        /// Called by VELVARIARow on every cell lookup. The string is stored as given, with no
        /// trimming or conversion.
        /// </summary>
        internal void SetValue(string v)
        {
            value = v;
        }

        /// <summary>
        /// The supported way to read the value. It returns the raw field text, so 12,5 stays a
        /// string and is not parsed as a number.
        /// </summary>
        public override string ToString()
        {
            return value;
        }

        #region NotImplemented

        /// <summary>
        /// Throws, so a cell cannot report which position it currently holds; the row tracks that
        /// instead.
        /// </summary>
        public int ColumnIndex
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public int RowIndex
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public ISheet Sheet
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public IRow Row
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Throws, so code that branches on the cell type before reading a value cannot be used
        /// with these cells. Callers read ToString instead.
        /// </summary>
        public CellType CellType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public CellType CachedFormulaResultType
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public string CellFormula
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public double NumericCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public System.DateTime? DateCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public IRichTextString RichStringCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public byte ErrorCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Throws as well; text is reachable only through ToString or value.
        /// </summary>
        public string StringCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public bool BooleanCellValue
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public ICellStyle CellStyle
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public NPOI.SS.Util.CellAddress Address
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public IComment CellComment
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public IHyperlink Hyperlink
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public NPOI.SS.Util.CellRangeAddress ArrayFormulaRange
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public bool IsPartOfArrayFormulaGroup
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public bool IsMergedCell
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

        public ICell CopyCellTo(int targetIndex)
        {
            throw new System.NotImplementedException();
        }

        public CellType GetCachedFormulaResultTypeEnum()
        {
            throw new System.NotImplementedException();
        }

        public void RemoveCellComment()
        {
            throw new System.NotImplementedException();
        }

        public void RemoveHyperlink()
        {
            throw new System.NotImplementedException();
        }

        public void SetAsActiveCell()
        {
            throw new System.NotImplementedException();
        }

        public void SetCellErrorValue(byte value)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellFormula(string formula)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellType(CellType cellType)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The SetCellValue overloads throw, so code outside this assembly cannot change a cell.
        /// Only SetValue can change the text.
        /// </summary>
        public void SetCellValue(double value)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellValue(System.DateTime value)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellValue(IRichTextString value)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellValue(string value)
        {
            throw new System.NotImplementedException();
        }

        public void SetCellValue(bool value)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// These two throw NotSupportedException rather than NotImplementedException; either way
        /// the call fails.
        /// </summary>
        public void SetBlank()
        {
            throw new System.NotSupportedException();
        }

        public void RemoveFormula()
        {
            throw new System.NotSupportedException();
        }

        #endregion NotImplemented
    }
}
