// STAND-IN for PdfSharp.Xps's XpsConverter (not served here): a plain converter that writes a
// valid PDF holding the text of the XPS document's pages, one A4 page per fixed page.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        /// <summary>
        /// This stub keeps only the text of each Glyphs element, written as one Helvetica line per
        /// element from the top left. Positions, fonts, shapes and images are dropped, and
        /// characters above 255 become '?'. PdfSharp.Xps instead renders the content of the fixed
        /// pages into the PDF.
        /// </summary>
        public static void Convert(string xpsFilename, string pdfFilename, int docIndex)
        {
            var pages = new List<List<string>>();
            using (var xps = ZipFile.OpenRead(xpsFilename))
            {
                var fixedPages = xps.Entries
                    .Where(e => e.FullName.StartsWith("Documents/" + (docIndex + 1) + "/", StringComparison.OrdinalIgnoreCase)
                                && e.FullName.EndsWith(".fpage", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName);
                foreach (var entry in fixedPages)
                    using (var stream = entry.Open())
                        pages.Add(XDocument.Load(stream).Descendants()
                            .Where(g => g.Name.LocalName == "Glyphs")
                            .Select(g => (string)g.Attribute("UnicodeString"))
                            .Where(t => !string.IsNullOrWhiteSpace(t)).ToList());
            }
            if (pages.Count == 0)
                pages.Add(new List<string>());
            File.WriteAllBytes(pdfFilename, WritePdf(pages));
        }

        static byte[] WritePdf(List<List<string>> pages)
        {
            var objects = new List<string> { "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new StringBuilder();
            foreach (var lines in pages)
            {
                var content = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL\n");
                foreach (var line in lines)
                    content.Append('(').Append(Escape(line)).Append(") '\n");
                content.Append("ET");
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 1 0 R /MediaBox [0 0 595.28 841.89] /Resources << /Font << /F1 2 0 R >> >> /Contents "
                            + objects.Count + " 0 R >>");
                kids.Append(objects.Count).Append(" 0 R ");
            }
            objects[0] = "<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>";
            objects.Add("<< /Type /Catalog /Pages 1 0 R >>");

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            var latin1 = Encoding.GetEncoding(28591);
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root ").Append(objects.Count)
               .Append(" 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return latin1.GetBytes(pdf.ToString());
        }

        static string Escape(string text)
        {
            var latin = new string(text.Select(c => c < 256 ? c : '?').ToArray());
            return latin.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
