/*
 * Builds a minimal PDF in memory so that loader tests can supply embedded files. Object 1 is the
 * catalog, 2 the page tree and 3 a single empty page. Each file then gets a file specification
 * object followed by its stream object, and a cross-reference table records every object's byte
 * offset.
 */
using System.Text;

namespace LanleLor.ERechnung.Tests;

/// <summary>Schreibt ein kleines PDF mit einer leeren Seite und eingebetteten Dateien (Namensbaum /EmbeddedFiles).</summary>
internal static class PdfBau
{
    public static byte[] Mit(params (string Name, byte[] Inhalt)[] dateien)
    {
        // Name tree keys must be in sorted order, so the files are sorted ordinally before
        // numbering. For factur-x.xml and bedingungen.txt, the latter takes objects 4 and 5 and
        // the former 6 and 7.
        var sortiert = dateien.OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
        var namen = string.Concat(sortiert.Select((d, i) => $"({d.Name}) {4 + 2 * i} 0 R "));
        List<byte[]> objekte =
        [
            Ascii($"<< /Type /Catalog /Pages 2 0 R /Names << /EmbeddedFiles << /Names [{namen}] >> >> >>"),
            Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>"),
        ];
        foreach (var (d, i) in sortiert.Select((d, i) => (d, i)))
        {
            objekte.Add(Ascii($"<< /Type /Filespec /F ({d.Name}) /UF ({d.Name}) /EF << /F {5 + 2 * i} 0 R >> >>"));
            objekte.Add([.. Ascii($"<< /Type /EmbeddedFile /Length {d.Inhalt.Length} >>\nstream\n"), .. d.Inhalt, .. Ascii("\nendstream")]);
        }

        var pdf = new MemoryStream();
        pdf.Write(Ascii("%PDF-1.7\n"));
        List<long> stellen = [];
        for (var i = 0; i < objekte.Count; i++)
        {
            // The offset is taken before the object header is written, because the cross-reference
            // table must point at the start of the header.
            stellen.Add(pdf.Position);
            pdf.Write(Ascii($"{i + 1} 0 obj\n"));
            pdf.Write(objekte[i]);
            pdf.Write(Ascii("\nendobj\n"));
        }
        var xref = pdf.Position;
        // Entry 0 is the required free entry. Each offset is padded to ten digits, so every entry
        // line is 20 bytes long.
        pdf.Write(Ascii($"xref\n0 {objekte.Count + 1}\n0000000000 65535 f \n" + string.Concat(stellen.Select(s => $"{s:D10} 00000 n \n"))));
        pdf.Write(Ascii($"trailer\n<< /Size {objekte.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        return pdf.ToArray();
    }

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
}
