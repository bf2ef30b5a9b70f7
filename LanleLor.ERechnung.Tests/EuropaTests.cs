/*
 * Covers Italian FatturaPA (full and simplified), Spanish Facturae batches and Polish KSeF. Each
 * test loads a sample through the Beispiel helpers, or a modified copy through
 * RechnungLaden.LadeAlleText. It then compares the parsed parties, lines, tax rows, totals and
 * notices. A file holding several invoices comes back as one loaded entry per invoice.
 */
using LanleLor.ERechnung.Kern.Html;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

/// <summary>FatturaPA, Facturae und KSeF.</summary>
public class EuropaTests
{
    [Fact]
    public void FatturaPaMitZweiRechnungenInIso88591()
    {
        var alle = Beispiel.LadeAlle("fatturapa-zwei.xml");

        // Nummer is the zero-based position of the invoice within the file and Anzahl the number
        // of invoices in it, so both entries report 2.
        Assert.Equal([(0, 2, "101"), (1, 2, "102")], alle.Select(g => (g.Nummer, g.Anzahl, g.Rechnung.Nummer)));
        var (erste, zweite) = (alle[0].Rechnung, alle[1].Rechnung);
        Assert.Equal("FatturaPA 1.2 (FPR12)", alle[0].ProfilText);
        Assert.Equal(new DateOnly(2025, 4, 1), erste.Datum);
        // Accented names from the ISO-8859-1 file come through unchanged.
        Assert.Equal(("Società Agricola Più Sole", "Forlì"), (erste.Verkaeufer.Name, erste.Verkaeufer.Anschrift!.Ort));
        Assert.Equal(("Niccolò Bèrtoli", "IT01234567890"), (zweite.Kaeufer.Name, zweite.Verkaeufer.UStIdNr));
        Assert.Equal(["Pane casereccio", "Caffè in grani"], zweite.Positionen.Select(p => p.Bezeichnung));
        // 22 % of 100 gives 22 tax and a total of 122. 10 % of 50 gives 5 tax and a total of 55.
        Assert.Equal([(22m, 100m, 22m)], erste.Steuern.Select(t => (t.Satz!.Value, t.Basis, t.Betrag)));
        Assert.Equal([(10m, 50m, 5m)], zweite.Steuern.Select(t => (t.Satz!.Value, t.Basis, t.Betrag)));
        Assert.Equal("IT60X0542811101000000123456", Assert.Single(erste.Zahlung.Konten).Iban);
        Assert.Equal(new DateOnly(2025, 5, 1), erste.Faelligkeit);
        Assert.Equal((122m, 55m), (erste.Summen.Zahlbetrag, zweite.Summen.Zahlbetrag));
        Assert.All(alle, g => Assert.Empty(g.Hinweise));
        Assert.Contains("Caffè in grani", HtmlAnsicht.Erzeuge(alle[1]));
    }

    [Fact]
    public void FatturaPaVereinfacht()
    {
        var (g, html) = Beispiel.Lade("fatturapa-semplificata.xml");
        var r = g.Rechnung;

        // The simplified variant is recognised by its own profile text and still fills the same
        // model fields as the full format.
        Assert.Equal("FatturaPA vereinfacht (FSM10)", g.ProfilText);
        Assert.Equal(("S-9", "Bar Centrale", "IT09876543210"), (r.Nummer, r.Verkaeufer.Name, r.Kaeufer.UStIdNr));
        var zeile = Assert.Single(r.Positionen);
        Assert.Equal(("Catering", 100m), (zeile.Bezeichnung, zeile.Betrag));
        Assert.Equal((100m, 22m, 122m), (r.Summen.Netto, r.Summen.Steuer, r.Summen.Zahlbetrag));
        Assert.Contains("Catering", html);
    }

    [Fact]
    public void FacturaeStapelMitEinbehalt()
    {
        var alle = Beispiel.LadeAlle("facturae-stapel.xml");

        Assert.Equal(["A-15", "A-16"], alle.Select(g => g.Rechnung.Nummer));
        // Both invoices of the batch share the profile text and report the batch size of 2.
        Assert.All(alle, g => Assert.Equal(("Facturae 3.2.2", 2), (g.ProfilText, g.Anzahl)));
        var r = alle[0].Rechnung;
        Assert.Equal(("Consultores Ibéricos S.L.", "B12345678", "ES"), (r.Verkaeufer.Name, r.Verkaeufer.Steuernummer, r.Verkaeufer.Anschrift!.Land));
        Assert.Equal("Lucía Martín Gómez", r.Kaeufer.Name);
        Assert.Equal(("Asesoría fiscal", 10m, 1000m), (r.Positionen[0].Bezeichnung, r.Positionen[0].Menge, r.Positionen[0].Betrag));
        Assert.Equal([(21m, 1000m, 210m)], r.Steuern.Select(t => (t.Satz!.Value, t.Basis, t.Betrag)));
        // 21 % of 1000 is 210, so gross is 1210. The 150 withheld is subtracted from gross to get
        // 1060 due. The second invoice follows the same rule: 605 − 75 = 530.
        Assert.Equal((1210m, 150m, 1060m), (r.Summen.Brutto, r.Summen.Einbehalt, r.Summen.Zahlbetrag));
        // The withholding notice sits in the invoice's own notice list, while the loader-level
        // notices checked on the next lines stay empty.
        Assert.Contains(r.Hinweise, h => h.Thema == "Einbehalt" && h.Text.Contains("150,00\u00A0€"));
        Assert.Equal((605m, 75m, 530m), (alle[1].Rechnung.Summen.Brutto, alle[1].Rechnung.Summen.Einbehalt, alle[1].Rechnung.Summen.Zahlbetrag));
        Assert.All(alle, g => Assert.Empty(g.Hinweise));
        Assert.Contains("Einbehalt / Abzug", HtmlAnsicht.Erzeuge(alle[0]));
    }

    [Fact]
    public void FacturaeAbtretungNenntKontoUndReferenzDesZessionars()
    {
        // The first replacement adds an assignment block after the batch, with its own account and
        // reference. The second gives the invoice's own installment a different reference. The
        // second pattern cannot match the inserted block, where the account is followed by a
        // reference, so it only touches the original installment.
        var xml = Beispiel.Text("facturae-stapel.xml")
            .Replace("</Batch>", "</Batch><FactoringAssignmentData><Assignee><TaxIdentification><PersonTypeCode>J</PersonTypeCode>"
                + "<ResidenceTypeCode>R</ResidenceTypeCode><TaxIdentificationNumber>A87654321</TaxIdentificationNumber></TaxIdentification>"
                + "<LegalEntity><CorporateName>Factoring Levante S.A.</CorporateName></LegalEntity></Assignee><PaymentDetails><Installment>"
                + "<InstallmentDueDate>2025-03-12</InstallmentDueDate><InstallmentAmount>1060.00</InstallmentAmount><PaymentMeans>04</PaymentMeans>"
                + "<AccountToBeCredited><IBAN>ES7921000813610123456789</IBAN></AccountToBeCredited>"
                + "<PaymentReconciliationReference>FL-2025-15</PaymentReconciliationReference></Installment></PaymentDetails></FactoringAssignmentData>")
            .Replace("</AccountToBeCredited></Installment>", "</AccountToBeCredited><PaymentReconciliationReference>A-15</PaymentReconciliationReference></Installment>");

        var r = RechnungLaden.LadeAlleText(xml)[0].Rechnung;

        // The assignee becomes payee, and its account and reference replace the invoice's own, so
        // exactly one account remains.
        Assert.Equal("Factoring Levante S.A.", r.Zahlungsempfaenger!.Name);
        Assert.Equal("ES7921000813610123456789", Assert.Single(r.Zahlung.Konten).Iban);
        Assert.Equal("FL-2025-15", r.Zahlung.Verwendungszweck);
    }

    [Fact]
    public void KsefMitZweiSteuersaetzen()
    {
        var (g, html) = Beispiel.Lade("ksef-fa2.xml");
        var r = g.Rechnung;

        Assert.Equal("KSeF FA(2)", g.ProfilText);
        Assert.Equal(("FV/2025/01/77", "PLN"), (r.Nummer, r.Waehrung));
        Assert.Equal(("Piekarnia Żółw Sp. z o.o.", "PL5261040828"), (r.Verkaeufer.Name, r.Verkaeufer.UStIdNr));
        Assert.Equal(("Sklep Łąka", "80-827", "Gdańsk"), (r.Kaeufer.Name, r.Kaeufer.Anschrift!.Plz, r.Kaeufer.Anschrift.Ort));
        // Each line keeps its own tax rate.
        Assert.Equal([(23m, 200m), (5m, 100m)], r.Positionen.Select(p => (p.SteuerSatz!.Value, p.Betrag)));
        // 23 % of 200 is 46 and 5 % of 100 is 5, so tax is 51 and gross 351.
        Assert.Equal([(23m, 200m, 46m), (5m, 100m, 5m)], r.Steuern.Select(t => (t.Satz!.Value, t.Basis, t.Betrag)));
        Assert.Equal((300m, 300m, 51m, 351m, 351m), (r.Summen.Positionen, r.Summen.Netto, r.Summen.Steuer, r.Summen.Brutto, r.Summen.Zahlbetrag));
        Assert.Equal("PL61109010140000071219812874", Assert.Single(r.Zahlung.Konten).Iban);
        Assert.Empty(g.Hinweise);
        // A non-euro amount shows the currency code after the number instead of a symbol.
        Assert.Contains("351,00&nbsp;PLN", html);
    }
}
