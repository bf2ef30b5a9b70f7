/*
 * Turns raw file bytes or pasted text into one or more evaluated invoices. Erkenne and ErkenneText
 * classify the input: signed containers are unwrapped and passed back through Erkenne, PDFs are
 * searched for an embedded invoice XML, and plain XML goes through Pruefe. Pruefe strips an SBDH
 * or XHE envelope and maps the root element to a QuellFormat via FormatVon. LadeAlle and
 * LadeAlleText hand the resulting XmlQuelle to the reader for that format. Each returned Rechnung
 * is then wrapped with notes and a profile label that Profil derives from the specification
 * identifier. Rejections surface as LadeFehler with a German message for the user.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Leser;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Erkennt das Format einer Datei und wertet sie aus.
/// </summary>
public static class RechnungLaden
{
    /// <summary>
    /// FormatVon compares these root namespaces exactly (ordinal), together with the expected local
    /// name.
    /// </summary>
    public const string NsUblInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public const string NsUblCreditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    public const string NsCii = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    /// <summary>
    /// Roots in this namespace get no QuellFormat; both Pruefe and AusPdf check for it to give the
    /// dedicated ZUGFeRD 1.0 message instead of a generic one.
    /// </summary>
    public const string NsZugferd1 = "urn:ferd:CrossIndustryDocument:invoice:1p0";

    internal const string MeldungUnbekannteDatei =
        "Die Datei ist keine lesbare E-Rechnung. Unterstützt werden XRechnung, Peppol, ZUGFeRD/Factur-X (XML oder PDF), " +
        "FatturaPA (auch signiert als .p7m), Facturae und KSeF.";

    private const string MeldungZugferd1 =
        "Diese Rechnung liegt im veralteten Format ZUGFeRD 1.0 vor. ZUGFeRD 1.0 wird nicht unterstützt. " +
        "Bitte fordern Sie beim Rechnungssteller eine Rechnung nach ZUGFeRD 2 oder XRechnung an.";

    private const string MeldungPdfOhneXml =
        "Diese PDF-Datei enthält keine strukturierten Rechnungsdaten (keine ZUGFeRD-/Factur-X-XML). " +
        "Es handelt sich um eine normale PDF-Rechnung, keine E-Rechnung im Sinne des § 14 UStG.";

    /// <summary>
    /// Envelope namespaces: IstUmschlag recognises the SBDH and XHE roots, and MitNamensraeumen
    /// drops declarations of these URIs when copying the payload out.
    /// </summary>
    private const string NsSbdh = "http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";
    private const string NsXhe = "http://docs.oasis-open.org/bdxr/ns/XHE/1/ExchangeHeaderEnvelope";
    private const string NsXheKomponenten = "http://docs.oasis-open.org/bdxr/ns/XHE/1/AggregateComponents";

    /// <summary>Erkennt das Format einer Datei (PDF, XML oder signiert).</summary>
    public static XmlQuelle Erkenne(byte[] daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        if (daten.Length == 0)
            throw new LadeFehler("Die Datei ist leer.");

        // Signed containers come first, since a signed PDF shows "%PDF-" early in its bytes too;
        // Entpacke is handed Erkenne so the unwrapped content passes through the same detection.
        if (SignierteDatei.IstSigniert(daten))
            return SignierteDatei.Entpacke(daten, Erkenne);

        if (IstPdf(daten))
            return AusPdf(daten);

        if (!SiehtNachXmlAus(daten))
            throw new LadeFehler(MeldungUnbekannteDatei);

        // Plain XML does not come from a PDF, so it has no file name and no attachments.
        return Pruefe(XmlSicher.Lade(daten), daten, false, null, []);
    }

    /// <summary>Erkennt XML aus der Zwischenablage.</summary>
    public static XmlQuelle ErkenneText(string text)
    {
        // A leading BOM character and whitespace are removed, so the '<' test below sees the first
        // real character.
        var inhalt = (text ?? string.Empty).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (inhalt.Length == 0)
            throw new LadeFehler("Die Zwischenablage enthält keinen Text.");
        if (inhalt[0] != '<')
            throw new LadeFehler(
                "Der eingefügte Text ist keine XML-Datei. Kopieren Sie den vollständigen Inhalt der XRechnung " +
                "oder öffnen Sie die Datei direkt.");

        var dok = XmlSicher.LadeText(inhalt);
        // Pasted text has no original bytes, so the parsed document is re-encoded as UTF-8 to fill
        // XmlDaten.
        return Pruefe(dok, XmlSicher.AlsUtf8(dok), false, null, []);
    }

    private static bool IstPdf(byte[] d)
    {
        // Only the first 1024 bytes are searched, so a PDF header after a short leading prefix is
        // still found, but one further in is not.
        var kopf = Math.Min(d.Length, 1024);
        return d.AsSpan(0, kopf).IndexOf("%PDF-"u8) >= 0;
    }

    private static bool SiehtNachXmlAus(byte[] d)
    {
        // A UTF-16 byte order mark in either byte order is accepted without inspecting the
        // content.
        if (d.Length >= 2 && ((d[0] == 0xFF && d[1] == 0xFE) || (d[0] == 0xFE && d[1] == 0xFF)))
            return true;

        // A UTF-8 BOM is skipped, then spaces, tabs, CR and LF; the file counts as XML only if '<'
        // follows.
        var start = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
        while (start < d.Length && (d[start] == 0x20 || d[start] == 0x09 || d[start] == 0x0D || d[start] == 0x0A))
            start++;

        return start < d.Length && d[start] == (byte)'<';
    }

    // --- PDF ---

    private static XmlQuelle AusPdf(byte[] pdf)
    {
        var inhalt = PdfXmlExtraktion.Lies(pdf);
        var zugferd1 = false;
        // Keeps only the first parse error (see ??= below); it is reported only if no candidate
        // turns out to be an invoice.
        LadeFehler? beschaedigt = null;

        foreach (var kandidat in inhalt.XmlKandidaten)
        {
            XDocument dok;
            // A candidate that cannot be parsed is skipped, so one broken attachment does not hide
            // a valid invoice XML later in the list.
            try { dok = XmlSicher.Lade(kandidat.Inhalt); }
            catch (LadeFehler fehler) { beschaedigt ??= fehler; continue; }

            // Candidates are matched with FormatVon directly, not through Pruefe, so an envelope
            // root counts as no invoice here.
            var format = FormatVon(dok.Root!);
            if (format is null)
            {
                zugferd1 |= dok.Root!.Name.NamespaceName == NsZugferd1;
                continue;
            }

            // The first recognised candidate wins; every other embedded file, including the
            // remaining XML candidates, becomes an attachment of the result.
            var weitere = inhalt.WeitereDateien
                .Concat(inhalt.XmlKandidaten.Where(k => k != kandidat))
                .Select(PdfXmlExtraktion.AlsAnhang).ToList();
            // The record copy also carries the original PDF bytes.
            return Quelle(dok, kandidat.Inhalt, format.Value, true, kandidat.Name, weitere) with { PdfDaten = pdf };
        }

        // Error precedence: a ZUGFeRD 1.0 root beats a parse error, which beats the plain-PDF
        // message.
        if (zugferd1) throw new LadeFehler(MeldungZugferd1);
        if (beschaedigt is not null)
            throw new LadeFehler(
                "Die PDF-Datei enthält eine eingebettete XML-Datei, die beschädigt ist: " + beschaedigt.Message,
                beschaedigt.Details, beschaedigt);
        throw new LadeFehler(MeldungPdfOhneXml);
    }

    /// <summary>Erkennt das Format über die Wurzelelement-Namensräume.</summary>
    private static QuellFormat? FormatVon(XElement wurzel) => (wurzel.Name.NamespaceName, wurzel.Name.LocalName) switch
    {
        (NsUblInvoice, "Invoice") => QuellFormat.UblInvoice,
        (NsUblCreditNote, "CreditNote") => QuellFormat.UblCreditNote,
        (NsCii, "CrossIndustryInvoice") => QuellFormat.Cii,
        (_, "FatturaElettronica" or "FatturaElettronicaSemplificata") when IstFatturaPa(wurzel.Name.NamespaceName)
            => QuellFormat.FatturaPA,
        (var ns, "Facturae") when ns.StartsWith("http://www.facturae.es/", StringComparison.OrdinalIgnoreCase)
                               || ns.StartsWith("http://www.facturae.gob.es/", StringComparison.OrdinalIgnoreCase)
            => QuellFormat.Facturae,
        (var ns, "Faktura") when ns.StartsWith("http://crd.gov.pl/wzor/", StringComparison.OrdinalIgnoreCase)
            => QuellFormat.Ksef,
        _ => null,
    };

    /// <summary>Erkennt FatturaPA an der Namespace-URI.</summary>
    private static bool IstFatturaPa(string ns) =>
        ns.Contains("ivaservizi.agenziaentrate.gov.it", StringComparison.OrdinalIgnoreCase)
        || ns.Contains("fatturapa.gov.it", StringComparison.OrdinalIgnoreCase);

    private static XmlQuelle Pruefe(
        XDocument dok, byte[] daten, bool ausPdf, string? name, IReadOnlyList<Anhang> anhaenge)
    {
        // Pruefe is reached only with a parsed document, so Root is assumed present.
        var wurzel = dok.Root!;

        // If the envelope holds no recognisable payload, wurzel stays the envelope root and the
        // format check below rejects it, naming that root.
        if (IstUmschlag(wurzel))
        {
            var nutzlast = Auspacken(wurzel);
            if (nutzlast is not null)
            {
                dok = nutzlast;
                // The bytes are regenerated so that XmlDaten matches the unwrapped invoice rather
                // than the envelope file.
                daten = XmlSicher.AlsUtf8(dok);
                wurzel = dok.Root!;
            }
        }

        if (wurzel.Name.NamespaceName == NsZugferd1)
            throw new LadeFehler(MeldungZugferd1);

        // The second LadeFehler argument carries the full qualified root name as technical detail.
        if (FormatVon(wurzel) is not { } format)
            throw new LadeFehler(
                "Die XML-Datei ist keine unterstützte E-Rechnung (gefunden: " + wurzel.Name.LocalName + ").",
                "Wurzelelement {" + wurzel.Name.NamespaceName + "}" + wurzel.Name.LocalName);

        return Quelle(dok, daten, format, ausPdf, name, anhaenge);
    }

    // --- Umschläge: PEPPOL Standard Business Document Header (SBDH), OASIS XHE ---

    /// <summary>
    /// Echte Dateien wickeln die Rechnung oft ein – den PEPPOL-SBDH-Umschlag für PEPPOL-BIS-Billing-3.0-
    /// Rechnungen, den OASIS-XHE-Umschlag für PEPPOL PINT. Ohne Entpacken erkennt die App die Rechnung nicht.
    /// </summary>
    private static bool IstUmschlag(XElement wurzel) =>
        (wurzel.Name.NamespaceName == NsSbdh && wurzel.Name.LocalName == "StandardBusinessDocument")
        || (wurzel.Name.NamespaceName == NsXhe && wurzel.Name.LocalName == "XHE");

    /// <summary>Liefert die eingewickelte Rechnung als eigenständiges Dokument.</summary>
    private static XDocument? Auspacken(XElement wurzel)
    {
        // NutzlastKandidaten is lazy, so iteration stops at the first candidate whose root
        // FormatVon recognises; any later candidates are never produced or decoded.
        foreach (var nutzlast in NutzlastKandidaten(wurzel))
        {
            if (FormatVon(nutzlast) is null)
                continue;
            // Geerbte Namespace-Deklarationen übernehmen, die des Umschlags aber nicht – sonst stünde ein
            // überflüssiges xmlns="…" im Ausgabedokument.
            return new XDocument(MitNamensraeumen(nutzlast));
        }
        return null;
    }

    private static IEnumerable<XElement> NutzlastKandidaten(XElement wurzel)
    {
        // SBDH: every direct child except the header counts as a possible payload.
        if (wurzel.Name.NamespaceName == NsSbdh)
        {
            foreach (var kind in wurzel.Elements()
                .Where(e => e.Name.LocalName != "StandardBusinessDocumentHeader"))
                yield return kind;
            yield break;
        }

        // XHE: Business Data sind zusammengesetzte Komponenten – die Nutzlast steht in einer PayloadContent
        // einer Payload aus den AggregateComponents.
        foreach (var payloadContent in wurzel.Descendants(XName.Get("Payload", NsXheKomponenten))
            .SelectMany(p => p.Descendants().Where(e => e.Name.LocalName == "PayloadContent")))
        {
            // Inline XML inside PayloadContent is yielded element by element; only text content
            // goes through Base64 decoding.
            if (payloadContent.HasElements)
            {
                foreach (var kind in payloadContent.Elements())
                    yield return kind;
                continue;
            }

            // Als Base64 kodierte Nutzlast.
            var eingebettet = Base64Xml(payloadContent.Value);
            if (eingebettet is not null)
                yield return eingebettet;
        }
    }

    private static XElement? Base64Xml(string text)
    {
        // Whitespace is removed first because Base64 in XML is often wrapped across lines; fewer
        // than 8 remaining characters are treated as no payload.
        var bereinigt = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (bereinigt.Length < 8)
            return null;
        // Text that is not valid Base64 (FormatException) or does not parse (LadeFehler) yields
        // null; any other exception propagates.
        try { return XmlSicher.Lade(Convert.FromBase64String(bereinigt)).Root; }
        catch (Exception ex) when (ex is FormatException or LadeFehler)
        {
            return null;
        }
    }

    /// <summary>Kopie des Elements, das sämtliche geerbten Namensraum-Deklarationen übernimmt.</summary>
    private static XElement MitNamensraeumen(XElement e)
    {
        var kopie = new XElement(e);
        // Prefixes already declared on the element itself keep their own declaration.
        var vorhanden = kopie.Attributes().Where(a => a.IsNamespaceDeclaration).Select(a => a.Name).ToHashSet();
        // Ancestors runs from the parent upward and the set keeps the first name added, so the
        // nearest declaration of a prefix wins, as XML scoping requires. Example: xmlns:cbc
        // declared only on StandardBusinessDocument is copied onto the extracted Invoice.
        foreach (var vorfahre in e.Ancestors())
        {
            foreach (var nsAttr in vorfahre.Attributes().Where(a => a.IsNamespaceDeclaration))
            {
                if (nsAttr.Value == NsSbdh || nsAttr.Value.StartsWith(
                        "http://docs.oasis-open.org/bdxr/ns/XHE/", StringComparison.Ordinal))
                    continue;
                if (vorhanden.Add(nsAttr.Name))
                    kopie.Add(new XAttribute(nsAttr));
            }
        }
        return kopie;
    }

    /// <summary>
    /// The XmlQuelle carries both the serialised text of the document and the bytes in XmlDaten.
    /// </summary>
    private static XmlQuelle Quelle(
        XDocument dok, byte[] daten, QuellFormat format, bool ausPdf, string? name, IReadOnlyList<Anhang> anhaenge) => new(format,
            dok.ToString(), dok, ausPdf, name, anhaenge)
        {
            XmlDaten = daten,
        };

    // --- Auswertung (erste Rechnung) ---

    /// <summary>Erstellt die Anzeige aus der erkannten Quelle (erste Rechnung).</summary>
    public static GeladeneRechnung Lade(byte[] daten) => LadeAlle(daten)[0];

    /// <summary>Erstellt die Anzeige aus der erkannten Quelle (erste Rechnung).</summary>
    public static GeladeneRechnung LadeText(string text) => LadeAlleText(text)[0];

    // --- Auswertung (alle) ---

    public static IReadOnlyList<GeladeneRechnung> LadeAlle(byte[] daten) => AuswertenAlle(Erkenne(daten));

    /// <summary>
    /// AuswertenAlle throws when the reader yields no invoice, so the [0] index in Lade and
    /// LadeText always has an element.
    /// </summary>
    public static IReadOnlyList<GeladeneRechnung> LadeAlleText(string text) => AuswertenAlle(ErkenneText(text));

    /// <summary>Wertet die erkannte Quelle aus – liefert jede Rechnung in einer Datei als eigenen Eintrag.</summary>
    private static IReadOnlyList<GeladeneRechnung> AuswertenAlle(XmlQuelle q)
    {
        IReadOnlyList<Rechnung> rechnungen;
        try
        {
            // CII, UBL and KSeF readers return a single invoice, while the FatturaPA and Facturae
            // readers can return several from one file.
            rechnungen = q.Format switch
            {
                QuellFormat.Cii => [CiiLeser.Lies(q.Dokument!)],
                QuellFormat.UblInvoice or QuellFormat.UblCreditNote => [UblLeser.Lies(q.Dokument!)],
                QuellFormat.FatturaPA => FatturaPaLeser.LiesAlle(q.Dokument!),
                QuellFormat.Facturae => FacturaeLeser.LiesAlle(q.Dokument!),
                QuellFormat.Ksef => [KsefLeser.Lies(q.Dokument!)],
                _ => throw new LadeFehler("Unbekanntes Format."),
            };
        }
        catch (Exception ex) when (ex is not LadeFehler)
        {
            // Reader errors other than LadeFehler are wrapped, keeping the full exception text as
            // details and the original as inner exception.
            throw new LadeFehler(
                "Die Rechnung konnte nicht ausgewertet werden. Die XML-Datei ist vermutlich fehlerhaft aufgebaut.",
                ex.ToString(), ex);
        }

        if (rechnungen.Count == 0)
            throw new LadeFehler("Die Datei enthält keine Rechnung.");

        // Nummer is the zero-based position in the file and Anzahl the total; a file with two
        // FatturaPA bodies yields Nummer 0 and 1, both with Anzahl 2.
        return rechnungen
            .Select((r, i) => Auswerten(q, r) with { Nummer = i, Anzahl = rechnungen.Count })
            .ToList();
    }

    private static GeladeneRechnung Auswerten(XmlQuelle q, Rechnung r)
    {
        // Order of the notes: signature result first, then plausibility findings, the
        // minimum-profile note, reader notes, and finally the list of parts not evaluated.
        List<Hinweis> hinweise = [];
        if (q.Signatur is not null)
            hinweise.Add(q.Signatur);
        hinweise.AddRange(Plausibilitaet.Pruefe(r));

        var profil = Profil(r.Spezifikation);
        // Profile ohne Rechnungspositionen: die Positionen stehen nur im PDF.
        bool minimal = profil is "Factur-X MINIMUM" or "Factur-X BASIC WL";
        // The note only appears when such a profile actually has no positions.
        if (minimal && r.Positionen.Count == 0)
            hinweise.Add(new Hinweis(HinweisArt.Info,
                "Profil ohne Rechnungspositionen (" + profil + "). Die Positionen stehen nur im PDF."));
        hinweise.AddRange(r.LeserHinweise.Select(t => new Hinweis(HinweisArt.Info, t)));
        if (r.NichtAusgewertet.Count > 0)
            hinweise.Add(new Hinweis(HinweisArt.Info,
                "Diese Rechnung enthält weitere Angaben, die nur im Reiter XML sichtbar sind: "
                + string.Join(", ", r.NichtAusgewertet) + "."));

        // Only UBL and CII get a syntax label; other formats contribute nothing to the
        // description.
        var format = q.Format switch
        {
            QuellFormat.UblInvoice => "UBL Invoice",
            QuellFormat.UblCreditNote => "UBL CreditNote",
            QuellFormat.Cii => "CII",
            _ => null,
        };

        // Null parts are dropped before joining, e.g. "Factur-X BASIC · CII · aus PDF", or just
        // "Unbekanntes Profil" for a FatturaPA file.
        var beschreibung = string.Join(" · ",
            new[] { profil, format, q.AusPdf ? "aus PDF" : null }.Where(t => t is not null));

        return new GeladeneRechnung(r, q, beschreibung, hinweise);
    }

    // --- Profil ---

    public static string Profil(string? spezifikation)
    {
        // Maps a specification identifier to a readable profile name; tests run on a lower-cased
        // copy, and the order of the tests decides which name wins when several match.
        if (string.IsNullOrWhiteSpace(spezifikation))
            return "Unbekanntes Profil";
        var s = spezifikation.ToLowerInvariant();

        // Nationale XRechnung: in der Spezifikation steht die Versionsnummer.
        var xr = Regex.Match(s, @"xrechnung_(\d+)\.(\d+)");
        if (xr.Success)
        {
            var basis = "XRechnung " + xr.Groups[1].Value + "." + xr.Groups[2].Value;
            return s.Contains("#conformant#") || s.Contains("extension")
                ? basis + " (Erweiterung)" : basis;
        }

        // MINIMUM is tested before BASIC; for Factur-X, "urn:factur-x.eu:1p0:basic" is also
        // contained in a string that has "urn:factur-x.eu:1p0:basicwl".
        if (s.Contains("urn:factur-x.eu:1p0:minimum") || s.Contains("zugferd.de:2p0:minimum"))
            return "Factur-X MINIMUM";
        // For that reason ":basicwl" has to be tested before the BASIC test two checks below.
        if (s.Contains(":basicwl"))
            return "Factur-X BASIC WL";
        if (s.Contains(":extended"))
            return "Factur-X EXTENDED";
        if (s.Contains("urn:factur-x.eu:1p0:basic") || s.Contains("zugferd.de:2p0:basic"))
            return "Factur-X BASIC";
        if (s.Contains("dbnalliance"))
            return "DBNAlliance (USA)";
        if (s.Contains("poacc:billing:international:aunz") || s.Contains("poacc:selfbilling:international:aunz"))
            return s.Contains("selfbilling") ? "Peppol A-NZ Selbstfakturierung" : "Peppol A-NZ";
        if (s.Contains("poacc:billing:international:sg"))
            return "Peppol BIS Singapur";
        if (s.Contains("poacc:selfbilling"))
            return "Peppol BIS Selbstfakturierung 3.0";

        // PINT runs before the generic "peppol" test, because PINT identifiers also contain
        // "peppol" and would otherwise become "Peppol BIS Billing 3.0".
        if (PintProfil(s) is { } pint)
            return pint;
        if (s.Contains("peppol"))
            return "Peppol BIS Billing 3.0";
        if (s.StartsWith("urn:cen.eu:en16931:2017", StringComparison.Ordinal))
            return "EN 16931";

        // Unknown identifiers are returned trimmed in their original case, not lower-cased.
        return spezifikation.Trim();
    }

    /// <summary>
    /// Peppol PINT: Anwendung und Jurisdiktion codiert die Spezifikation.
    /// </summary>
    private static string? PintProfil(string s)
    {
        // urn:peppol:pint:<anwendung>-<version>[@<jurisdiktion>-<version>]
        var m = Regex.Match(s, @"urn:peppol:pint:([a-z]+)-\d+(?:@([a-z]+)-\d+)?");
        // An identifier with ":pint:" that does not fit the pattern still gets the generic label;
        // otherwise null lets Profil continue with its remaining tests.
        if (!m.Success)
            return s.Contains(":pint:") ? "Peppol PINT" : null;

        var basis = "Peppol PINT";
        if (m.Groups[2].Success)
        {
            // FirstOrDefault on the tuple array yields a default tuple whose Name is null, so an
            // unlisted code like "nz" is shown upper-cased as "NZ".
            var land = PintLaender.FirstOrDefault(l => l.Kuerzel == m.Groups[2].Value).Name;
            basis += " " + (land ?? m.Groups[2].Value.ToUpperInvariant());
        }
        return m.Groups[1].Value switch
        {
            "selfbilling" => basis + " (Selbstfakturierung)",
            "nontaxinvoice" => basis + " (ohne Steuerregistrierung)",
            _ => basis,
        };
    }

    /// <summary>
    /// Lookup table for jurisdiction codes from PINT identifiers; codes not listed here fall back
    /// to their upper-cased form.
    /// </summary>
    private static readonly (string Kuerzel, string Name)[] PintLaender =
    [
        ("jp", "Japan"),
        ("sg", "Singapur"),
        ("aunz", "Australien/Neuseeland"),
        ("my", "Malaysia"),
        ("ae", "Vereinigte Arabische Emirate"),
        ("om", "Oman"),
        ("eu", "EU"),
    ];
}

/// <summary>Ergebnis der Auswertung: die gelesene Rechnung, ihre Quelle und die sichtbaren Hinweise.</summary>
public sealed record GeladeneRechnung(
    Rechnung Rechnung,
    XmlQuelle Quelle,
    string ProfilText,
    IReadOnlyList<Hinweis> Hinweise)
{
    /// <summary>Wievielte Rechnung aus der Datei (bei Dateien mit mehreren Rechnungen).</summary>
    public int Nummer { get; init; }

    /// <summary>Anzahl der Rechnungen in der Datei.</summary>
    public int Anzahl { get; init; } = 1;
}
