/*
 * Loads the sample ZUGFeRD CII invoice and checks the parsed model, its notices and the generated
 * HTML. The remaining tests send altered copies of the same XML through RechnungLaden.LadeAlleText
 * and check which notices appear. Each copy changes one spot by plain string replacement. The
 * replaced text must therefore occur verbatim in the sample file; otherwise the test checks the
 * unchanged invoice.
 */
using System.Text;
using LanleLor.ERechnung.Kern;
using LanleLor.ERechnung.Kern.Html;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

public class CiiTests
{
    [Fact]
    public void ZugferdCiiWirdGelesenUndAngezeigt()
    {
        var (g, html) = Beispiel.Lade("zugferd-cii.xml");
        var r = g.Rechnung;

        Assert.Equal("EN 16931 · CII", g.ProfilText);
        Assert.Equal(("ZF-7781", new DateOnly(2025, 6, 2)), (r.Nummer, r.Datum));
        Assert.Equal(("Bürobedarf Krämer KG", "DE987654321"), (r.Verkaeufer.Name, r.Verkaeufer.UStIdNr));
        Assert.Equal(("Kanzlei Vogt", "AT"), (r.Kaeufer.Name, r.Kaeufer.Anschrift!.Land));
        Assert.Equal([(40m, 180m), (1m, 50m)], r.Positionen.Select(p => (p.Menge, p.Betrag)));
        var rabatt = Assert.Single(r.ZuAbschlaege);
        Assert.Equal((false, 20m, "Treuerabatt"), (rabatt.IstZuschlag, rabatt.Betrag, rabatt.Grund));
        // The 20 allowance reduces the 19 % base from 180 to 160, which gives 30.40 tax. The 7 %
        // line stays at a base of 50 and gives 3.50.
        Assert.Equal([(19m, 160m, 30.40m), (7m, 50m, 3.50m)], r.Steuern.Select(t => (t.Satz!.Value, t.Basis, t.Betrag)));
        Assert.Equal("DE02120300000000202051", Assert.Single(r.Zahlung.Konten).Iban);
        Assert.Equal(new DateOnly(2025, 7, 2), r.Faelligkeit);
        // The totals chain together: 180 + 50 = 230 for the lines, minus the 20 allowance gives
        // 210 net. Adding tax of 30.40 + 3.50 = 33.90 gives 243.90 due.
        Assert.Equal((230m, 20m, 210m, 33.90m, 243.90m), (r.Summen.Positionen, r.Summen.Abschlaege, r.Summen.Netto, r.Summen.Steuer, r.Summen.Zahlbetrag));
        var anhang = Assert.Single(r.Anhaenge);
        Assert.Equal(("lieferschein.txt", "Lieferschein 7781"), (anhang.Dateiname, Encoding.ASCII.GetString(anhang.Inhalt)));
        Assert.Empty(g.Hinweise);

        // One self-contained document: the style sheet inline, nothing loaded from elsewhere.
        Assert.Contains(".steuer-und-summen", html);
        Assert.DoesNotContain("<link", html);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("src=", html);
        // The HTML shows amounts and dates in German format, with a non-breaking space before the
        // currency sign, and prints the IBAN in groups of four.
        foreach (var text in new[] { "Bürobedarf Krämer KG", "Kanzlei Vogt", "Druckerpapier A4", "Treuerabatt",
                     "30,40&nbsp;€", "243,90&nbsp;€", "DE02 1203 0000 0000 2020 51", "02.06.2025", "lieferschein.txt" })
            Assert.Contains(text, html);
    }

    [Fact]
    public void ZuschlagOhneTextZeigtDenNamenSeinesCodes()
    {
        // Turning the allowance into a charge and replacing its free text with a reason code
        // leaves the row without a reason text. The HTML then shows the name of the code instead.
        var g = Assert.Single(RechnungLaden.LadeAlleText(Beispiel.Text("zugferd-cii.xml")
            .Replace("<udt:Indicator>false</udt:Indicator>", "<udt:Indicator>true</udt:Indicator>")
            .Replace("<ram:Reason>Treuerabatt</ram:Reason>", "<ram:ReasonCode>AAF</ram:ReasonCode>")));

        Assert.Contains("<td>Zuschlag</td><td>Außerhalb der Betriebsstätte</td>", HtmlAnsicht.Erzeuge(g));
    }

    [Fact]
    public void HinweiseNennenSummenUnbekannteAngabenUndUnlesbareZahlen()
    {
        var xml = Beispiel.Text("zugferd-cii.xml");

        // A stated amount due of 250.00 against the computed 243.90 must yield exactly one
        // warning, and that warning names BT-115.
        var falsch = Assert.Single(RechnungLaden.LadeAlleText(xml.Replace(
            "<ram:DuePayableAmount>243.90", "<ram:DuePayableAmount>250.00")));
        var warnung = Assert.Single(falsch.Hinweise);
        Assert.Equal(HinweisArt.Warnung, warnung.Art);
        Assert.Contains("Zahlbetrag (BT-115)", warnung.Text);

        // An element the reader does not map produces an info notice. The notice names the element
        // and points to the XML tab, and it is not a warning.
        var unbekannt = Assert.Single(RechnungLaden.LadeAlleText(xml.Replace(
            "<ram:TypeCode>380</ram:TypeCode>", "<ram:TypeCode>380</ram:TypeCode><ram:LanguageID>de</ram:LanguageID>")));
        var info = Assert.Single(unbekannt.Hinweise);
        Assert.Equal(HinweisArt.Info, info.Art);
        Assert.Contains("nur im Reiter XML sichtbar", info.Text);
        Assert.Contains("ram:LanguageID", info.Text);

        // A decimal comma is not accepted as a number. It produces an info notice that quotes the
        // raw text.
        var unlesbar = Assert.Single(RechnungLaden.LadeAlleText(xml.Replace(
            "<ram:LineTotalAmount>50.00", "<ram:LineTotalAmount>50,00")));
        Assert.Contains(unlesbar.Hinweise, h => h.Art == HinweisArt.Info && h.Text.Contains("Ungültige Zahl „50,00“"));
        // The unread line amount counts as 0, so the line total no longer adds up.
        Assert.Contains(unlesbar.Hinweise, h => h.Art == HinweisArt.Warnung && h.Text.Contains("BT-106"));
    }

    [Theory]
    [InlineData("<ram:AllowanceTotalAmount>20.00", "<ram:AllowanceTotalAmount>10.00", "der Nettobetrag (BT-109)")]
    [InlineData("EUR\">33.90", "EUR\">40.00", "der Bruttobetrag (BT-112)")]
    [InlineData("<ram:TaxBasisTotalAmount>210.00", "<ram:TaxBasisTotalAmount>210.01", null)]
    public void JedeSummenregelWirdMitEinemCentToleranzGeprueft(string alt, string neu, string? summe)
    {
        // Setting the allowance total to 10 makes net 220 instead of 210. Setting the tax total to
        // 40 makes gross 250 instead of 243.90. A tax base off by one cent stays within tolerance
        // and produces no notice.
        var g = Assert.Single(RechnungLaden.LadeAlleText(Beispiel.Text("zugferd-cii.xml").Replace(alt, neu)));

        if (summe is null)
            Assert.Empty(g.Hinweise);
        else
            Assert.Contains(summe, Assert.Single(g.Hinweise).Text);
    }
}
