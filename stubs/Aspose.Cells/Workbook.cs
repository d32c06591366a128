// Stand-in for Aspose.Cells (paid, not served): the members the voucher Excel files use,
// handed on to ClosedXML, which writes the .xlsx.
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Workbook
    {
        internal readonly XLWorkbook Book = new XLWorkbook();
        public WorksheetCollection Worksheets { get; private set; }

        public Workbook()
        {
            Worksheets = new WorksheetCollection(this);
            Worksheets.Add("Sheet1");
        }

        public void Save(string fileName)
        {
            Book.SaveAs(fileName);
        }
    }

    public class WorksheetCollection
    {
        readonly Workbook owner;
        readonly List<Worksheet> sheets = new List<Worksheet>();
        internal WorksheetCollection(Workbook owner) { this.owner = owner; }
        public Worksheet this[int index] { get { return sheets[index]; } }
        internal Worksheet Add(string name)
        {
            var ws = new Worksheet(owner.Book.Worksheets.Add(name));
            sheets.Add(ws);
            return ws;
        }
    }
}
