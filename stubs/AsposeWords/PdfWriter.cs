// Part of the Aspose.Words stand-in (see Document.cs): lays the document's paragraphs and table rows
// out as lines of text on A4 pages with the served PDFsharp package.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    internal static class PdfWriter
    {
        internal static void Write(Document doc, string path)
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FileFontResolver();
            List<string> lines = new List<string>();
            // Only paragraphs and table rows become lines of plain text, unlike Aspose.Words,
            // which lays out formatting, images and all other content.
            foreach (var e in doc.Body.Elements())
            {
                if (e is W.Paragraph) lines.Add(e.InnerText);
                else if (e is W.Table)
                    foreach (W.TableRow row in e.Elements<W.TableRow>())
                        lines.Add(string.Join(" | ", row.Elements<W.TableCell>().Select(c => c.InnerText)));
            }
            using (PdfDocument pdf = new PdfDocument())
            {
                XFont font = new XFont("DejaVu Sans", 9);
                PdfPage page = null;
                XGraphics gfx = null;
                double y = 0;
                foreach (string line in lines)
                {
                    if (page == null || y > page.Height.Point - 40)
                    {
                        if (gfx != null) gfx.Dispose();
                        page = pdf.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = 40;
                    }
                    gfx.DrawString(line, font, XBrushes.Black, 40, y);
                    y += 14;
                }
                if (page == null) pdf.AddPage();
                if (gfx != null) gfx.Dispose();
                pdf.Save(path);
            }
        }

        /// <summary>Serves every face from a TrueType file of this machine (fonts setting "PdfFontFile", else DejaVu Sans).</summary>
        private class FileFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) { return new FontResolverInfo("Default"); }

            public byte[] GetFont(string faceName)
            {
                string file = System.Configuration.ConfigurationManager.AppSettings["PdfFontFile"];
                if (string.IsNullOrEmpty(file)) file = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
                return File.ReadAllBytes(file);
            }
        }
    }
}
