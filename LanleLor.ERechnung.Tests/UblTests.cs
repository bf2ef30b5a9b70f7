/*
 * Loads UBL samples, an XRechnung invoice and a Peppol credit note, and checks the model, the HTML
 * and the suggested file names. It then wraps the invoice in an SBDH envelope and an XHE envelope.
 * The loader must unpack both and keep only the inner invoice XML.
 */
using System.Text;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern;
using LanleLor.ERechnung.Kern.Laden;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Tests;

public class UblTests
{
    [Fact]
    public void XRechnungUblWirdGelesenUndAngezeigt()
    {
        var (g, html) = Beispiel.Lade("xrechnung-ubl.xml");
        var r = g.Rechnung;

        Assert.Equal("XRechnung 3.0 · UBL Invoice", g.ProfilText);
        Assert.Equal("RE-2025-0042", r.Nummer);
        Assert.Equal(new DateOnly(2025, 3, 14), r.Datum);
        Assert.Equal("Holzwerk Breisgau GmbH", r.Verkaeufer.Name);
        Assert.Equal("DE123456789", r.Verkaeufer.UStIdNr);
        Assert.Equal("Stadt Lörrach", r.Kaeufer.Name);
        Assert.Equal(["Montage Spielgerät", "Eichenbohle 3 m"], r.Positionen.Select(p => p.Bezeichnung));
        Assert.Equal([20m, 4m], r.Positionen.Select(p => p.Menge));
        var steuer = Assert.Single(r.Steuern);
        // 19 % of 1700 is 323, so gross and amount due are both 2023.
        Assert.Equal((19m, 1700m, 323m), (steuer.Satz!.Value, steuer.Basis, steuer.Betrag));
        Assert.Equal((1700m, 323m, 2023m, 2023m), (r.Summen.Netto, r.Summen.Steuer, r.Summen.Brutto, r.Summen.Zahlbetrag));
        Assert.Equal("DE89370400440532013000", Assert.Single(r.Zahlung.Konten).Iban);
        // Every filled element is read, and the totals add up: no notice at all.
        Assert.Empty(g.Hinweise);

        Assert.Contains("Holzwerk Breisgau GmbH", html);
        Assert.Contains("RE-2025-0042", html);
        Assert.Contains("Eichenbohle 3 m", html);
        // Amounts use a thousands dot, a decimal comma and a non-breaking space before the euro
        // sign. The IBAN is printed in groups of four.
        Assert.Contains("2.023,00&nbsp;€", html);
        Assert.Contains("DE89 3704 0044 0532 0130 00", html);
        Assert.Contains("14.03.2025", html);
        Assert.Contains("19&nbsp;%", html);
    }

    [Fact]
    public void PeppolGutschriftWirdAlsGutschriftGelesen()
    {
        var (g, html) = Beispiel.Lade("peppol-gutschrift.xml");
        var r = g.Rechnung;

        Assert.Equal("Peppol BIS Billing 3.0 · UBL CreditNote", g.ProfilText);
        // A UBL CreditNote root sets IstGutschrift, which changes the wording in the HTML and the
        // file name prefix.
        Assert.True(r.IstGutschrift);
        Assert.Equal("GS/2025/7", r.Nummer);
        Assert.Equal(new Referenz("RE-2025-0042", new DateOnly(2025, 3, 14)), Assert.Single(r.Vorgaengerrechnungen));
        var zeile = Assert.Single(r.Positionen);
        Assert.Equal((2m, 100m, "Rücknahme Schraubzwinge"), (zeile.Menge, zeile.Betrag, zeile.Bezeichnung));
        Assert.Equal(121m, r.Summen.Zahlbetrag);
        Assert.Contains("Gutschriftsbetrag", html);
        // The slash in the number becomes an underscore, and the document type is the prefix. An
        // empty Rechnung falls back to Rechnung.pdf.
        Assert.Equal("Gutschrift GS_2025_7.pdf", Dateinamen.VorschlagPdf(r));
        Assert.Equal("Gutschrift GS_2025_7.xml", Dateinamen.VorschlagXml(r));
        Assert.Equal("Rechnung.pdf", Dateinamen.VorschlagPdf(new Rechnung()));
    }

    [Fact]
    public void UmschlaegeWerdenEntpackt()
    {
        var rechnung = Beispiel.Text("xrechnung-ubl.xml");
        // The XML declaration is cut off because it may only stand at the very start of a
        // document, not inside the SBDH element.
        var ohneKopf = rechnung[(rechnung.IndexOf("?>") + 2)..];
        var sbdh = "<StandardBusinessDocument xmlns=\"http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader\">" +
                   "<StandardBusinessDocumentHeader><HeaderVersion>1.0</HeaderVersion></StandardBusinessDocumentHeader>" +
                   ohneKopf + "</StandardBusinessDocument>";
        // The XHE envelope carries the full invoice, declaration included, as Base64 text in its
        // payload.
        var xhe = "<XHE xmlns=\"http://docs.oasis-open.org/bdxr/ns/XHE/1/ExchangeHeaderEnvelope\" " +
                  "xmlns:xha=\"http://docs.oasis-open.org/bdxr/ns/XHE/1/AggregateComponents\"><xha:Header/><xha:Payloads><xha:Payload>" +
                  "<xha:PayloadContent>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(rechnung)) + "</xha:PayloadContent>" +
                  "</xha:Payload></xha:Payloads></XHE>";

        foreach (var umschlag in new[] { sbdh, xhe })
        {
            var g = Assert.Single(RechnungLaden.LadeAlle(Encoding.UTF8.GetBytes(umschlag)));
            Assert.Equal("RE-2025-0042", g.Rechnung.Nummer);
            Assert.Equal("XRechnung 3.0 · UBL Invoice", g.ProfilText);
            // XmlDaten holds the unwrapped invoice with the UBL Invoice root, and the envelope no
            // longer appears in Xml.
            var daten = XDocument.Parse(Encoding.UTF8.GetString(g.Quelle.XmlDaten));
            Assert.Equal(XName.Get("Invoice", RechnungLaden.NsUblInvoice), daten.Root!.Name);
            Assert.DoesNotContain("StandardBusinessDocument", g.Quelle.Xml);
        }
    }
}
