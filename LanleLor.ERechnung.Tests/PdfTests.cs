/*
 * Wraps sample XML in PDFs built by PdfBau and checks that RechnungLaden.LadeAlle finds the
 * embedded invoice. Other embedded files are kept as attachments. When the PDF holds no readable
 * invoice, the loader throws a clear error.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanleLor.ERechnung.Kern;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

public class PdfTests
{
    private static readonly byte[] Notiz = Encoding.ASCII.GetBytes("Lieferbedingungen");

    [Fact]
    public void ZugferdPdfLiefertDieEingebetteteRechnung()
    {
        // The second, non-XML file must end up as a PDF attachment with its MIME type, not be
        // taken for the invoice.
        var pdf = PdfBau.Mit(("factur-x.xml", Beispiel.Bytes("zugferd-cii.xml")), ("bedingungen.txt", Notiz));

        var g = Assert.Single(RechnungLaden.LadeAlle(pdf));

        Assert.Equal("ZF-7781", g.Rechnung.Nummer);
        Assert.Equal("EN 16931 · CII · aus PDF", g.ProfilText);
        Assert.True(g.Quelle.AusPdf);
        Assert.Equal("factur-x.xml", g.Quelle.XmlNameImPdf);
        // The XML bytes must come back exactly as embedded.
        Assert.Equal(Beispiel.Bytes("zugferd-cii.xml"), g.Quelle.XmlDaten);
        var begleiter = Assert.Single(g.Quelle.PdfAnhaenge);
        Assert.Equal(("bedingungen.txt", "text/plain"), (begleiter.Dateiname, begleiter.MimeTyp));
        Assert.Equal(Notiz, begleiter.Inhalt);
    }

    [Fact]
    public void FacturXMinimumOhnePositionenBekommtDenProfilhinweis()
    {
        // Non-greedy matching in Singleline mode removes each line item across line breaks.
        // Swapping the guideline identifier turns the invoice into the MINIMUM profile.
        var minimum = Regex.Replace(Beispiel.Text("zugferd-cii.xml"),
                "<ram:IncludedSupplyChainTradeLineItem>.*?</ram:IncludedSupplyChainTradeLineItem>", "", RegexOptions.Singleline)
            .Replace("urn:cen.eu:en16931:2017", "urn:factur-x.eu:1p0:minimum");

        var g = Assert.Single(RechnungLaden.LadeAlle(PdfBau.Mit(("factur-x.xml", Encoding.UTF8.GetBytes(minimum)))));

        Assert.Equal("Factur-X MINIMUM · CII · aus PDF", g.ProfilText);
        Assert.Empty(g.Rechnung.Positionen);
        var hinweis = Assert.Single(g.Hinweise);
        Assert.Equal((HinweisArt.Info, "Profil ohne Rechnungspositionen (Factur-X MINIMUM). Die Positionen stehen nur im PDF."),
            (hinweis.Art, hinweis.Text));
    }

    [Theory]
    [InlineData(null, "Diese PDF-Datei enthält keine strukturierten Rechnungsdaten")]
    [InlineData("<rsm:CrossIndustryDocument xmlns:rsm=\"urn:ferd:CrossIndustryDocument:invoice:1p0\"/>", "veralteten Format ZUGFeRD 1.0")]
    [InlineData("<rsm:CrossIndustryInvoice>", "enthält eine eingebettete XML-Datei, die beschädigt ist")]
    public void PdfOhneLesbareRechnungGibtSeineMeldung(string? xml, string meldung)
    {
        // This embedded name differs from the one in the first test, so both names are recognised.
        // The last case is an unclosed root element.
        var pdf = xml is null
            ? PdfBau.Mit(("bedingungen.txt", Notiz))
            : PdfBau.Mit(("ZUGFeRD-invoice.xml", Encoding.UTF8.GetBytes(xml)), ("bedingungen.txt", Notiz));

        var fehler = Assert.Throws<LadeFehler>(() => RechnungLaden.LadeAlle(pdf));
        Assert.Contains(meldung, fehler.Message);
    }
}
