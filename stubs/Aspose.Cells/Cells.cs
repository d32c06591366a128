// Stand-in for Aspose.Cells.Cells and Cell (0-based rows/columns, "A1" names), handed on to ClosedXML.
using System;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Cells
    {
        readonly IXLWorksheet sheet;
        internal Cells(IXLWorksheet sheet) { this.sheet = sheet; }

        public Cell this[string cellName] { get { return new Cell(sheet.Cell(cellName)); } }
        public Cell this[int row, int column] { get { return new Cell(sheet.Cell(row + 1, column + 1)); } }

        /// <summary>0-based index of the last used row (-1 when empty).</summary>
        public int MaxRow { get { var r = sheet.LastRowUsed(); return r == null ? -1 : r.RowNumber() - 1; } }
        /// <summary>0-based index of the last used column (-1 when empty).</summary>
        public int MaxColumn { get { var c = sheet.LastColumnUsed(); return c == null ? -1 : c.ColumnNumber() - 1; } }

        // Excel column width is in characters; about 7 pixels a character plus 5 of padding.
        public int GetColumnWidthPixel(int column)
        {
            return (int)Math.Round(sheet.Column(column + 1).Width * 7 + 5);
        }
        public void SetColumnWidthPixel(int column, int pixels)
        {
            sheet.Column(column + 1).Width = Math.Max(0, (pixels - 5) / 7.0);
        }
    }

    public class Cell
    {
        readonly IXLCell cell;
        internal Cell(IXLCell cell) { this.cell = cell; }
        public void PutValue(object value)
        {
            cell.Value = value == null ? Blank.Value : XLCellValue.FromObject(value);
        }
    }
}
