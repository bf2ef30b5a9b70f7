using LanleLor.ERechnung.Kern.Modell;
using UglyToad.PdfPig;

namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Liest die in ein PDF eingebetteten Dateien (ZUGFeRD / Factur-X): die XML-Dateien als Kandidaten
/// für die Rechnung, alle anderen als Begleiter.
/// </summary>
internal static class PdfXmlExtraktion
{
    /// <summary>Eine eingebettete Datei mit ihrem Namen.</summary>
    public sealed record Datei(string Name, byte[] Inhalt);

    /// <summary>Die eingebetteten Dateien eines PDF, getrennt nach XML und allem anderen.</summary>
    public sealed record Inhalt(IReadOnlyList<Datei> XmlKandidaten, IReadOnlyList<Datei> WeitereDateien);

    public static Inhalt Lies(byte[] pdf)
    {
        List<Datei> dateien = [];
        try
        {
            using var dokument = PdfDocument.Open(pdf);
            if (dokument.Advanced.TryGetEmbeddedFiles(out var eingebettet))
            {
                // The file specification holds the file name; the name tree key is the fallback.
                dateien.AddRange(eingebettet.Select(d => new Datei(
                    string.IsNullOrWhiteSpace(d.FileSpecification) ? d.Name : d.FileSpecification, [.. d.Bytes])));
            }
        }
        catch (Exception e) when (e is not LadeFehler)
        {
            throw new LadeFehler("Die PDF-Datei ist beschädigt und kann nicht gelesen werden.", e.Message, e);
        }

        return new Inhalt(
            [.. dateien.Where(IstXml)],
            [.. dateien.Where(d => !IstXml(d))]);
    }

    /// <summary>Eine eingebettete Datei als Anhang; der Typ folgt aus der Dateiendung.</summary>
    public static Anhang AlsAnhang(Datei datei) =>
        new(datei.Name, FacturaeCodes.MimeTyp(Path.GetExtension(datei.Name)), null, datei.Inhalt, null);

    private static bool IstXml(Datei d) => Path.GetExtension(d.Name).Equals(".xml", StringComparison.OrdinalIgnoreCase);
}
