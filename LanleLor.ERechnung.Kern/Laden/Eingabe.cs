/*
 * Turns input bytes into XML documents. It first unwraps signed CMS/PKCS#7 containers, given
 * either as binary DER or as Base64 text, and then parses XML with DTDs forbidden, no resolver and
 * a nesting limit. SignierteDatei.Entpacke decodes the container and checks its signature, going
 * through up to three nested layers. It then hands the innermost content to the caller's
 * recognizer and merges its signature note into the returned XmlQuelle. XmlSicher reads each input
 * twice: a streaming pass rejects excessive depth, then a second pass builds the XDocument and
 * turns XmlException into LadeFehler. AlsUtf8 writes a document back out as UTF-8 without a
 * byte-order mark.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Entpackt mit Kryptografie signierte Dateien (CAdES .p7m). Die Signatur wird gegen den Inhalt geprüft,
/// die Vertrauenswürdigkeit des Zertifikats nicht; gelesen wird die enthaltene Datei.
/// </summary>
internal static class SignierteDatei
{
    /// <summary>
    /// Depths 0, 1 and 2 are accepted, so three signed layers can be unwrapped and a fourth throws.
    /// </summary>
    private const int MaxTiefe = 3;

    public static bool IstSigniert(byte[] d)
    {
        // Binary DER starts with 0x30 (SEQUENCE), followed by either 0x80 (indefinite length) or
        // 0x81–0x84 (long-form length of 1 to 4 bytes). A short-form length under 128 is not
        // matched, and an array of 16 bytes or fewer, including an empty one, yields false.
        if (d.Length > 16 && d[0] == 0x30 && (d[1] == 0x80 || (d[1] >= 0x81 && d[1] <= 0x84)))
        {
            return true;
        }
        var i = 0;
        while (i < d.Length && (d[i] == 0x20 || d[i] == 0x0d || d[i] == 0x0a || d[i] == 0x09))
        {
            i++;
        }
        // Requiring more than 16 bytes after the skipped whitespace also keeps d[i + 1] in range.
        return d.Length - i > 16 && d[i] == 0x4d && d[i + 1] == 0x49; // begins with "MI" (Base64 of a DER sequence starting with 0x30)
    }

    public static XmlQuelle Entpacke(byte[] daten, Func<byte[], XmlQuelle> erkenne) => Entpacke(daten, erkenne, 0);

    private static XmlQuelle Entpacke(byte[] daten, Func<byte[], XmlQuelle> erkenne, int tiefe)
    {
        if (tiefe >= MaxTiefe)
        {
            throw new LadeFehler("Die signierte Datei ist zu oft verschachtelt.");
        }

        var cmsDaten = daten;
        // Any input whose first byte is not 0x30 is taken as Base64 text. All whitespace,
        // including line breaks, is removed before decoding.
        if (daten[0] != 0x30)
        {
            try
            {
                cmsDaten = Convert.FromBase64String(new string([.. Encoding.ASCII.GetString(daten).Where(c => !char.IsWhiteSpace(c))]));
            }
            catch (FormatException e)
            {
                // Invalid Base64 is reported as an unknown file, not as a damaged signature.
                throw new LadeFehler(RechnungLaden.MeldungUnbekannteDatei, e.Message, e);
            }
        }
        var cms = new SignedCms();
        try
        {
            cms.Decode(cmsDaten);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException)
        {
            throw new LadeFehler("Die signierte Datei (.p7m) ist beschädigt und kann nicht gelesen werden.", e.Message, e);
        }
        var inhalt = cms.ContentInfo.Content;
        // An empty content means a detached signature, which carries nothing to display.
        if (inhalt.Length == 0)
        {
            throw new LadeFehler("Die signierte Datei (.p7m) enthält keine Rechnung (abgesetzte Signatur ohne Inhalt).");
        }
        var pruefung = Pruefe(cms);
        // If the unwrapped content again looks signed, it is unwrapped one level deeper; otherwise
        // the recognizer reads it.
        var quelle = IstSigniert(inhalt) ? Entpacke(inhalt, erkenne, tiefe + 1) : erkenne(inhalt);
        // A warning already on the inner result wins, then this layer's warning, then the inner
        // note, then this layer's note. For example, inner Info with outer Warnung gives the outer
        // Warnung, and inner Info with outer Info keeps the inner Info.
        return quelle with { Signatur = quelle.Signatur is { Art: HinweisArt.Warnung } ? quelle.Signatur : (pruefung.Art == HinweisArt.Warnung ? pruefung : quelle.Signatur ?? pruefung) };
    }

    private static Hinweis Pruefe(SignedCms cms)
    {
        // Only the first signer is examined. No signer at all gives a warning, while a missing
        // certificate gives only an info, because nothing can be checked.
        if (cms.SignerInfos.Count == 0)
        {
            return new Hinweis(HinweisArt.Warnung, "Die Datei ist als signierte Datei (.p7m) verpackt, enthält aber keine Signatur.");
        }
        var zertifikat = cms.SignerInfos[0].Certificate;
        if (zertifikat is null)
        {
            return new Hinweis(HinweisArt.Info, "Die Datei ist digital signiert (CAdES, .p7m), das Zertifikat des Unterzeichners ist aber nicht enthalten. Die Signatur kann deshalb nicht geprüft werden.");
        }
        // Takes the subject's simple name, not the issuer's; an empty name leaves out the signer
        // suffix.
        var name = zertifikat.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        var wer = string.IsNullOrWhiteSpace(name) ? "" : $" Unterzeichner: {name}.";
        try
        {
            // verifySignatureOnly checks that the signature matches the content, but does not
            // build or validate the certificate chain.
            cms.CheckSignature(verifySignatureOnly: true);
            return new Hinweis(HinweisArt.Info, $"Die Datei ist digital signiert (CAdES, .p7m). Die Signatur passt zum Inhalt.{wer} Ob das Zertifikat vertrauenswürdig ist, prüft der Viewer nicht.");
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new Hinweis(HinweisArt.Warnung, $"Die digitale Signatur der Datei (.p7m) passt nicht zum Inhalt. Der Inhalt wurde möglicherweise nach dem Signieren verändert.{wer}");
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return new Hinweis(HinweisArt.Warnung, $"Die digitale Signatur der Datei (.p7m) konnte nicht geprüft werden ({e.Message}).{wer}");
        }
    }
}

/// <summary>
/// Liest XML mit Grenzen: keine DTD, keine externen Ressourcen und eine begrenzte Verschachtelungstiefe.
/// </summary>
internal static class XmlSicher
{
    public const int MaxTiefe = 100;

    static XmlSicher()
    {
        // FatturaPA ist ISO-8859-1; die Codepages-Kodierungen braucht der Leseweg.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Each call returns fresh settings for one reader. CloseInput false leaves the streams to the
    /// callers' using statements, and a document over 200,000,000 characters fails with an
    /// XmlException.
    /// </summary>
    private static XmlReaderSettings Einstellungen() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = 200_000_000,
        MaxCharactersFromEntities = 0,
        IgnoreComments = false,
        CloseInput = false,
    };

    public static XDocument Lade(byte[] daten)
    {
        // Der Tiefenanschlag läuft in einem eigenen Leseweg, weil das DOM keinen
        // Tiefenanschlag kennt.
        PruefeTiefe(() => XmlReader.Create(new MemoryStream(daten, writable: false), Einstellungen()));
        // The depth pass has consumed its own reader, so the bytes are read again from a new
        // stream.
        using var strom = new MemoryStream(daten, writable: false);
        using var xml = XmlReader.Create(strom, Einstellungen());
        return Lies(xml);
    }

    public static XDocument LadeText(string text)
    {
        PruefeTiefe(() => XmlReader.Create(new StringReader(text), Einstellungen()));
        using var textLeser = new StringReader(text);
        using var xml = XmlReader.Create(textLeser, Einstellungen());
        return Lies(xml);
    }

    private static void PruefeTiefe(Func<XmlReader> erzeuge)
    {
        // XmlException is swallowed here, including a prohibited DTD, so that the second pass
        // reports it with line and column. LadeFehler is not an XmlException and therefore passes
        // through.
        try
        {
            using var xml = erzeuge();
            while (xml.Read())
            {
                // Any node the reader reports deeper than 100 stops the load, with the line shown
                // when the reader provides line info.
                if (xml.Depth > MaxTiefe)
                {
                    throw new LadeFehler("Die XML-Datei ist zu tief verschachtelt und wird aus Sicherheitsgründen nicht verarbeitet.",
                        $"Mehr als {MaxTiefe} Ebenen (Zeile {(xml as IXmlLineInfo)?.LineNumber}).");
                }
            }
        }
        catch (XmlException) { /* Die Syntax prüft der eigentliche Leseweg. */ }
    }

    /// <summary>Schreibt ein XML-Dokument zurück (UTF-8, ohne Byte-Order-Markierung), für die Anpassung einer Datei.</summary>
    public static byte[] AlsUtf8(XDocument dok)
    {
        using var strom = new MemoryStream();
        // The writer has to be disposed, which flushes it, before ToArray; that is why it sits in
        // its own using block.
        using (var xml = XmlWriter.Create(strom, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
        {
            dok.Save(xml);
        }
        return strom.ToArray();
    }

    /// <summary>Meldet eine Fehlerstelle knapp und auf Deutsch, eine DTD wird ausdrücklich erwähnt.</summary>
    private static XDocument Lies(XmlReader leser)
    {
        try
        {
            // SetLineInfo keeps line positions on the nodes for later messages.
            return XDocument.Load(leser, LoadOptions.SetLineInfo);
        }
        catch (XmlException e)
        {
            var warum = $"Zeile {e.LineNumber}, Spalte {e.LinePosition}: {e.Message}";
            // A DTD is recognised only by the text "DTD" in the parser message and gets its own
            // explanation.
            if (e.Message.Contains("DTD", StringComparison.OrdinalIgnoreCase))
            {
                throw new LadeFehler("Die Datei ist keine gültige XML-Datei für E-Rechnungen: Sie enthält eine Dokumenttyp-Definition (DTD), die aus Sicherheitsgründen nicht verarbeitet wird.", warum, e);
            }
            throw new LadeFehler("Die Datei ist keine gültige XML-Datei. Sie ist vermutlich unvollständig oder beschädigt.", warum, e);
        }
    }
}
