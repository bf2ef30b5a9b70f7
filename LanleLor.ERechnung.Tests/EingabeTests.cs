/*
 * Checks how RechnungLaden handles raw input that is or is not a readable invoice. Pasted text
 * goes through LadeAlleText and file bytes through LadeAlle. Each failure surfaces as a LadeFehler
 * whose message tells the user what is wrong.
 */
using System.Text;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

/// <summary>Eingefügter Text und Dateien, die keine lesbare Rechnung sind.</summary>
public class EingabeTests
{
    [Fact]
    public void EingefuegterTextMitBomUndLeerraumWirdGelesen()
    {
        // A byte order mark and leading whitespace before the XML declaration must not stop
        // parsing. The stored XML bytes must still hold the invoice.
        var g = Assert.Single(RechnungLaden.LadeAlleText("\uFEFF \r\n\t" + Beispiel.Text("xrechnung-ubl.xml")));

        Assert.Equal("RE-2025-0042", g.Rechnung.Nummer);
        Assert.Contains("RE-2025-0042", Encoding.UTF8.GetString(g.Quelle.XmlDaten));
    }

    [Theory]
    [InlineData("", "Die Zwischenablage enthält keinen Text.")]
    [InlineData("Rechnung Nr. 5", "Der eingefügte Text ist keine XML-Datei.")]
    public void EingefuegterTextOhneXmlGibtSeineMeldung(string text, string meldung)
    {
        // Pasted-text messages are checked with StartsWith, so the message must begin with the
        // given sentence. The file messages below only need to contain theirs.
        Assert.StartsWith(meldung, Assert.Throws<LadeFehler>(() => RechnungLaden.LadeAlleText(text)).Message);
    }

    /// <summary>
    /// An empty file and empty pasted text give different messages. A DTD is refused even though
    /// its entity is harmless, and 102 nested elements exceed the depth the loader accepts.
    /// </summary>
    public static TheoryData<string, string> SchlechteDateien => new()
    {
        { "", "Die Datei ist leer." },
        { "Rechnung Nr. 5", "Die Datei ist keine lesbare E-Rechnung." },
        { "<?xml version=\"1.0\"?><!DOCTYPE Invoice [<!ENTITY x \"y\">]><Invoice>&x;</Invoice>", "Sie enthält eine Dokumenttyp-Definition (DTD)" },
        { string.Concat(Enumerable.Repeat("<a>", 102)) + string.Concat(Enumerable.Repeat("</a>", 102)), "zu tief verschachtelt" },
        { "<Invoice", "Die Datei ist keine gültige XML-Datei." },
        { "<Bestellung xmlns=\"urn:beispiel\"/>", "keine unterstützte E-Rechnung (gefunden: Bestellung)" },
        { "<rsm:CrossIndustryDocument xmlns:rsm=\"urn:ferd:CrossIndustryDocument:invoice:1p0\"/>", "veralteten Format ZUGFeRD 1.0" },
    };

    [Theory]
    [MemberData(nameof(SchlechteDateien))]
    public void SchlechteDateiGibtIhreMeldung(string inhalt, string meldung)
    {
        Assert.Contains(meldung, Assert.Throws<LadeFehler>(() => RechnungLaden.LadeAlle(Encoding.UTF8.GetBytes(inhalt))).Message);
    }
}
