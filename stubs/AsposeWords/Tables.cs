// Stand-in for Aspose.Words.Tables (see Document.cs).
using System.Linq;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words.Tables
{
    public class Table : Node
    {
        internal Table(W.Table table) : base(table) { }
        public RowCollection Rows { get { return new RowCollection((W.Table)Element); } }
    }

    public class Row : Node
    {
        internal Row(W.TableRow row) : base(row) { }
        public override Node Clone(bool isCloneChildren) { return new Row((W.TableRow)Element.CloneNode(isCloneChildren)); }
    }

    public class RowCollection
    {
        private readonly W.Table table;
        internal RowCollection(W.Table table) { this.table = table; }
        public int Count { get { return table.Elements<W.TableRow>().Count(); } }
        public Row this[int index] { get { return new Row(table.Elements<W.TableRow>().ElementAt(index)); } }

        /// <summary>Puts the row at the index, the rows from there on moving down; past the end it is appended.</summary>
        public void Insert(int index, Node node)
        {
            if (index < Count) table.Elements<W.TableRow>().ElementAt(index).InsertBeforeSelf(node.Element);
            else table.AppendChild(node.Element);
        }
    }
}
