/*
 * Wraps invoices in CMS signatures made on the fly. It checks that LadeAlle unwraps DER, Base64
 * and nested signatures, verifies them and reports the result as a notice. A signed PDF keeps its
 * inner bytes, and detached or truncated signatures raise their own errors.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LanleLor.ERechnung.Kern;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

/// <summary>Signierte Dateien (.p7m): FatturaPA und PDF.</summary>
public class SignaturTests
{
    /// <summary>
    /// Each call creates a fresh 2048-bit RSA key and a self-signed certificate valid from one day
    /// ago. The signer name in the notices therefore comes from the certificate subject. With
    /// abgesetzt set, the content is not embedded.
    /// </summary>
    private static byte[] Signiere(byte[] inhalt, bool abgesetzt = false)
    {
        using var schluessel = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=Società Agricola Più Sole", schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var zertifikat = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var cms = new SignedCms(new ContentInfo(inhalt), abgesetzt);
        cms.ComputeSignature(new CmsSigner(zertifikat));
        return cms.Encode();
    }

    [Fact]
    public void SignierteDateiWirdGeprueftUndGelesen()
    {
        var der = Signiere(Beispiel.Bytes("fatturapa-zwei.xml"));
        // Base64 with line breaks is passed as ASCII bytes, as a text-encoded .p7m file would be.
        var base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
        // Signing the DER again wraps one signature in another, so the loader must unwrap twice.
        var verschachtelt = Signiere(der);

        foreach (var datei in new[] { der, base64, verschachtelt })
        {
            var alle = RechnungLaden.LadeAlle(datei);
            Assert.Equal(["101", "102"], alle.Select(g => g.Rechnung.Nummer));
            // The second invoice also carries the signature notice, so the notice is not tied to
            // the first entry.
            var hinweis = Assert.Single(alle[1].Hinweise);
            Assert.Equal(HinweisArt.Info, hinweis.Art);
            Assert.Contains("Die Signatur passt zum Inhalt. Unterzeichner: Società Agricola Più Sole.", hinweis.Text);
        }
    }

    [Fact]
    public void SigniertesPdfBehaeltDasPdfFuerDasOriginal()
    {
        var pdf = PdfBau.Mit(("factur-x.xml", Beispiel.Bytes("zugferd-cii.xml")));

        var g = Assert.Single(RechnungLaden.LadeAlle(Signiere(pdf)));

        Assert.Equal(("ZF-7781", true), (g.Rechnung.Nummer, g.Quelle.AusPdf));
        // The signature wrapper is removed, and PdfDaten holds exactly the unsigned PDF.
        Assert.Equal(pdf, g.Quelle.PdfDaten);
        Assert.Contains("Die Signatur passt zum Inhalt.", Assert.Single(g.Hinweise).Text);
    }

    [Fact]
    public void VeraenderterInhaltGibtEineWarnung()
    {
        var der = Signiere(Beispiel.Bytes("fatturapa-zwei.xml"));
        // The signed content sits as plain bytes inside the DER, so it can be found and changed
        // directly. The invoice still loads, but the signature check must fail.
        var stelle = der.AsSpan().IndexOf("<Numero>101"u8);
        der[stelle + "<Numero>10".Length] = (byte)'9';

        var alle = RechnungLaden.LadeAlle(der);

        Assert.Equal("109", alle[0].Rechnung.Nummer);
        var hinweis = alle[0].Hinweise[0];
        Assert.Equal(HinweisArt.Warnung, hinweis.Art);
        Assert.Contains("passt nicht zum Inhalt", hinweis.Text);
    }

    [Fact]
    public void AbgesetzteOderBeschaedigteSignaturGibtIhreMeldung()
    {
        var abgesetzt = Signiere(Beispiel.Bytes("fatturapa-zwei.xml"), abgesetzt: true);
        // Cutting the encoding at 600 bytes leaves an incomplete structure that cannot be decoded.
        var beschaedigt = Signiere(Beispiel.Bytes("fatturapa-zwei.xml"))[..600];

        Assert.Equal("Die signierte Datei (.p7m) enthält keine Rechnung (abgesetzte Signatur ohne Inhalt).",
            Assert.Throws<LadeFehler>(() => RechnungLaden.LadeAlle(abgesetzt)).Message);
        Assert.Equal("Die signierte Datei (.p7m) ist beschädigt und kann nicht gelesen werden.",
            Assert.Throws<LadeFehler>(() => RechnungLaden.LadeAlle(beschaedigt)).Message);
    }
}
