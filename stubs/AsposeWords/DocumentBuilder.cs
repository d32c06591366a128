// Stand-in for Aspose.Words' DocumentBuilder (see Document.cs): moves to a table cell and writes text there.
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class DocumentBuilder
    {
        private readonly Document doc;
        private W.Paragraph paragraph;

        public DocumentBuilder(Document doc)
        {
            this.doc = doc;
            paragraph = doc.Body.Elements<W.Paragraph>().LastOrDefault();
        }

        /// <summary>Moves to the cell (table, row, column of the document's tables); text goes to its first paragraph.</summary>
        public void MoveToCell(int tableIndex, int rowIndex, int columnIndex, int characterIndex)
        {
            W.Table table = doc.Body.Descendants<W.Table>().ElementAt(tableIndex);
            W.TableCell cell = table.Elements<W.TableRow>().ElementAt(rowIndex).Elements<W.TableCell>().ElementAt(columnIndex);
            paragraph = cell.Elements<W.Paragraph>().FirstOrDefault() ?? cell.AppendChild(new W.Paragraph());
        }

        public void Write(string text)
        {
            if (paragraph == null) paragraph = doc.Body.AppendChild(new W.Paragraph());
            paragraph.AppendChild(new W.Run(new W.Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve }));
        }
    }
}
