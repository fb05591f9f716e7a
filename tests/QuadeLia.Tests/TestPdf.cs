/*
 * Builds a minimal PDF as ASCII text: a catalog, a pages node, a page and content stream per page,
 * and one shared font, then an xref table of byte offsets and a trailer. Objects are numbered in
 * list order, so page i is object 3 + 2i, its content 4 + 2i and the font 3 + 2n; with two pages
 * that is 3, 5 and font 7.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace QuadeLia.Tests
{
    /// <summary>
    /// Writes small PDF files: each page a list of (x, y, font size, text) lines in Helvetica, in points.
    /// </summary>
    static class TestPdf
    {
        public static string Write(string path, params (int x, int y, int size, string text)[][] pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
            objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (3 + i * 2) + " 0 R")) + "] /Count " + pages.Length + " >>");
            int font = 3 + pages.Length * 2;
            for (int i = 0; i < pages.Length; i++)
            {
                string content = string.Concat(pages[i].Select(l => $"BT /F1 {l.size} Tf {l.x} {l.y} Td ({l.text}) Tj ET\n"));
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {4 + i * 2} 0 R >>");
                // Length counts characters, equal to bytes because the file is written as ASCII.
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            }
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each offset is taken before its object is written, since the xref needs each
                // object's starting byte.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the required free entry; each entry is 20 bytes, as the xref format
            // fixes.
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
