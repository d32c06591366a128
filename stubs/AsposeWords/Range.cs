// Stand-in for Aspose.Words' Range, Bookmark and BookmarkCollection (see Document.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public class Range
    {
        private readonly Document doc;
        internal Range(Document doc) { this.doc = doc; }
        public BookmarkCollection Bookmarks { get { return new BookmarkCollection(doc); } }
    }

    public class BookmarkCollection : IEnumerable<Bookmark>
    {
        private readonly List<Bookmark> marks;
        internal BookmarkCollection(Document doc)
        {
            marks = doc.Body.Descendants<W.BookmarkStart>().Where(b => b.Name != null && !b.Name.Value.StartsWith("_"))
                .Select(b => new Bookmark(doc, b)).ToList();
        }
        public int Count { get { return marks.Count; } }
        public Bookmark this[string name] { get { return marks.FirstOrDefault(m => m.Name == name); } }
        public Bookmark this[int index] { get { return marks[index]; } }
        public IEnumerator<Bookmark> GetEnumerator() { return marks.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return marks.GetEnumerator(); }
    }

    public class Bookmark
    {
        private readonly Document doc;
        private readonly W.BookmarkStart start;
        internal Bookmark(Document doc, W.BookmarkStart start) { this.doc = doc; this.start = start; }

        public string Name { get { return start.Name.Value; } }

        /// <summary>The text between the bookmark's start and end; setting it replaces those runs with one run.</summary>
        public string Text
        {
            get { return string.Concat(Between().SelectMany(e => e.Descendants<W.Text>()).Select(t => t.Text)); }
            set
            {
                W.RunProperties props = Between().SelectMany(e => e.Descendants<W.RunProperties>()).FirstOrDefault();
                foreach (OpenXmlElement e in Between().ToList()) e.Remove();
                W.Run run = new W.Run();
                if (props != null) run.AppendChild((W.RunProperties)props.CloneNode(true));
                run.AppendChild(new W.Text(value ?? "") { Space = SpaceProcessingModeValues.Preserve });
                start.InsertAfterSelf(run);
            }
        }

        /// <summary>The runs that follow the start in its paragraph, up to the bookmark's end.</summary>
        private IEnumerable<OpenXmlElement> Between()
        {
            string id = start.Id;
            // Only the start's siblings are walked, which differs from Aspose.Words, where
            // bookmark text may span paragraphs. An end in another paragraph stops the text at the
            // end of the start's paragraph, and text inside non-run nodes such as hyperlinks is
            // skipped.
            for (OpenXmlElement e = start.NextSibling(); e != null; e = e.NextSibling())
            {
                if (e is W.BookmarkEnd && ((W.BookmarkEnd)e).Id == id) yield break;
                if (e is W.Run) yield return e;
            }
        }
    }
}
