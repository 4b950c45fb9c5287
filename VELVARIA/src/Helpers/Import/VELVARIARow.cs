/*
 * Presents one line of a delimited file as an NPOI row, splitting it on tab and semicolon into
 * string fields. Setting RowNum loads the line from the parent sheet. GetCell and the enumerator
 * methods move a position that copies the matching field into a single shared VELVARIACell.
 * MoveNext bounds that position by the workbook's header count, not by the current line, so
 * missing positions on short lines read as empty strings. Because the row is its own enumerator
 * and reuses one cell object, a value read earlier is overwritten by the next lookup.
 */
using NPOI.SS.UserModel;
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;

namespace VELVARIA.Helpers.Import
{
    public class VELVARIARow : NPOI.SS.UserModel.IRow, System.Collections.Generic.IEnumerator<NPOI.SS.UserModel.ICell>
    {
        private VELVARIASheet _parent;

        public VELVARIARow(VELVARIASheet parent)
        {
            _parent = parent;
            RowNum = 0;
            cell = new VELVARIACell(this);
            UpdatePos(0);
        }




        /// <summary>
        /// The only cell object this row hands out. Every GetCell call and position change
        /// overwrites its value.
        /// </summary>
        private VELVARIACell cell;
        /// <summary>
        /// Current field index. A value of -1 means before the first field, as set by the
        /// GetEnumerator methods and Reset.
        /// </summary>
        private int cellPos;

        /// <summary>
        /// Each enumerator request rewinds this same object to -1 and returns it, so two
        /// enumerations of one row share a single position.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            UpdatePos(-1);

            return this;
        }



        System.Collections.Generic.IEnumerator<NPOI.SS.UserModel.ICell> System.Collections.Generic.IEnumerable<NPOI.SS.UserModel.ICell>.GetEnumerator()
        {

            UpdatePos(-1);

            return this;
        }

        private System.Collections.IEnumerator GetEnumerator()
        {
            UpdatePos(-1);

            return this;
        }


        /// <summary>
        /// Advances while the next index is below RealHeaderCount. With a 3-field header, calls
        /// move to positions 0, 1 and 2 and the fourth call returns false. With the line a;b,
        /// position 2 reads as an empty string.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            if (_parent.parent.RealHeaderCount <= cellPos + 1)
            {
                return false;
            }
            cellPos++;
            UpdatePos(cellPos);

            return true;
        }


        void IEnumerator.Reset()
        {
            UpdatePos(-1);
        }

        /// <summary>
        /// Refreshes the shared cell from cellPos before returning it. GetCell also sets cellPos,
        /// so calling it during an enumeration moves the position to that index.
        /// </summary>
        NPOI.SS.UserModel.ICell Current
        {
            get
            {
                UpdatePos(cellPos);
                return cell;
            }
        }

        /// <summary>
        /// Sets the position and copies the field at that index into the shared cell. Any index
        /// outside the current line, including -1, gives an empty string instead of an exception.
        /// With cells a and b, index 1 gives b and index 5 gives an empty string.
        /// </summary>
        private void UpdatePos(int id)
        {
            cellPos = id;
            string val = "";
            if (cellPos >= 0 && cellPos < cells.Length)
            {
                cell.SetValue(cells[cellPos]);
            }
            else
            {
                cell.SetValue(val);
            }

        }


        public void Dispose()
        {

        }

        int rowNum = -1;
        public int RowNum
        {
            get
            {
                return rowNum;
            }
            set
            {
                if (rowNum == value)
                {
                    return;
                }
                if (value < 0 || value >= _parent.lines.Length) { value = 0; }
                line = _parent.lines[value];
                if (line == null) { line = string.Empty; }
                rowNum = value;
                // Quotes get no special treatment, so every tab or semicolon starts a new field.
                // Fields beyond the header count are skipped by MoveNext but still reachable
                // through GetCell.
                cells = line.Split('\t', ';');
            }
        }

        string line;
        string[] cells;


        #region Not

        /// <summary>
        /// Reports the header field count, not the number of fields on this line.
        /// </summary>
        public int Count()
        {
            return _parent.parent.RealHeaderCount;
        }

        public short FirstCellNum
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Index of the last header column, so a 3-field header gives 2.
        /// </summary>
        public short LastCellNum
        {
            get
            {
                return (short)(_parent.parent.RealHeaderCount - 1);
            }
        }

        public int PhysicalNumberOfCells
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool ZeroHeight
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

        public short Height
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

        public float HeightInPoints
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

        public bool IsFormatted
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public ISheet Sheet
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public ICellStyle RowStyle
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

        public List<ICell> Cells
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public int OutlineLevel
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool? Hidden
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

        public bool? Collapsed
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

        NPOI.SS.UserModel.ICell IEnumerator<NPOI.SS.UserModel.ICell>.Current
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        object IEnumerator.Current
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public ICell CopyCell(int sourceIndex, int targetIndex)
        {
            throw new NotImplementedException();
        }

        public IRow CopyRowTo(int targetIndex)
        {
            throw new NotImplementedException();
        }

        public ICell CreateCell(int column)
        {
            throw new NotImplementedException();
        }

        public ICell CreateCell(int column, CellType type)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the shared cell moved to cellnum. Copy the string rather than keep the cell when
        /// several columns are needed at once, because the next call changes the same object.
        /// </summary>
        public ICell GetCell(int cellnum)
        {
            UpdatePos(cellnum);
            return cell;
        }

        /// <summary>
        /// The missing-cell policy is ignored. A missing position always gives a cell holding an
        /// empty string, never null.
        /// </summary>
        public ICell GetCell(int cellnum, MissingCellPolicy policy)
        {
            UpdatePos(cellnum);
            return cell;
        }

        public bool HasCustomHeight()
        {
            throw new NotImplementedException();
        }

        public void MoveCell(ICell cell, int newColumn)
        {
            throw new NotImplementedException();
        }

        public void RemoveCell(ICell cell)
        {
            throw new NotImplementedException();
        }


        #endregion
    }
}
