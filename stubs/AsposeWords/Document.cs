// Stand-in for Aspose.Words (a paid library that no registry serves): a Word template is opened
// with the served DocumentFormat.OpenXml package (the templates are Word XML documents), filled
// through bookmarks and table cells, and saved as PDF with the served PDFsharp package.
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public enum NodeType { Table }
    public enum SaveFormat { Doc, Docx, Pdf }

    public class Document
    {
        private readonly MemoryStream stream = new MemoryStream();
        internal readonly WordprocessingDocument Word;

        public Document(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            stream.Write(bytes, 0, bytes.Length);
            stream.Position = 0;
            Word = WordprocessingDocument.Open(stream, true);
            Range = new Range(this);
        }

        internal W.Body Body { get { return Word.MainDocumentPart.Document.Body; } }

        public Range Range { get; private set; }

        /// <summary>The tables of the document in document order (the only node type the callers ask for).</summary>
        public NodeCollection GetChildNodes(NodeType type, bool isDeep)
        {
            return new NodeCollection(Body.Descendants<W.Table>().Select(t => (Node)new Tables.Table(t)).ToList());
        }

        public void Save(string path, SaveFormat format)
        {
            Word.MainDocumentPart.Document.Save();
            if (format == SaveFormat.Pdf)
            {
                PdfWriter.Write(this, path);
                return;
            }
            using (WordprocessingDocument copy = (WordprocessingDocument)Word.Clone(path)) { }
        }
    }
}
