// Stand-in for Aspose.Cells.Worksheet, handed on to a ClosedXML worksheet.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Worksheet
    {
        internal readonly IXLWorksheet Sheet;
        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            Cells = new Cells(sheet);
            Validations = new ValidationCollection();
        }
        public string Name { get { return Sheet.Name; } set { Sheet.Name = value; } }
        public Cells Cells { get; private set; }
        public ValidationCollection Validations { get; private set; }

        /// <summary>Fits column (0-based) to the text of rows firstRow..lastRow (0-based).</summary>
        public void AutoFitColumn(int column, int firstRow, int lastRow)
        {
            Sheet.Column(column + 1).AdjustToContents(firstRow + 1, lastRow + 1);
        }
    }

    /// <summary>Data validations of a sheet (none are added by the callers).</summary>
    public class ValidationCollection
    {
    }

    /// <summary>Cell style (created and left at its defaults by the callers).</summary>
    public class Style
    {
    }
}
