/*
 * Reads Facturae 3.2.x XML into one Rechnung per invoice in the file. LiesAlle copies the document
 * without the root namespace, checks the invoice count, and builds for each Invoice a separate
 * tree that holds the shared root content (header, parties and other root nodes) plus only that
 * invoice. Lies then runs a fresh Zustand over that tree. Zustand.Alles calls the section readers
 * in a fixed order because later steps depend on earlier ones: the currency is set before amounts
 * are formatted, legal literals before the reverse-charge search, line items before invoice tax
 * rows, and payment details before the factoring section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Laden;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Liest Rechnungen im Format Facturae 3.2.x (das Rechnungsformat der spanischen öffentlichen Verwaltung).
/// Die Datei kann einen Rechnungsstapel enthalten; jede Rechnung wird für sich in die Anzeige aufgenommen.
/// Die Gegenwerte der Steuerbeträge in Euro (EquivalentInEuros) werden aus der Datei übernommen, nicht umgerechnet.
/// </summary>
public static partial class FacturaeLeser
{
    /// <summary>Obergrenze der Rechnungen je Datei.</summary>
    public const int MaxRechnungen = 500;

    /// <summary>Obergrenze je entpackter Anlage.</summary>
    private const long MaxEntpackt = 64L * 1024 * 1024;

    /// <summary>Hinweistext in den Freitexten (LegalLiterals, AdditionalInformation), mit dem die
    /// Steuerschuldnerschaft des Rechnungsempfängers (reverse charge) beschrieben wird.</summary>
    [GeneratedRegex(@"inversi[oó]n\s+(del\s+)?sujeto\s+pasivo|reverse\s+charge|Umkehr\s+der\s+Steuerschuld", RegexOptions.IgnoreCase)]
    private static partial Regex UmkehrMuster();

    /// <summary>
    /// Empty prefix map handed to each XmlZugriff; the reader works on names stripped of the root
    /// namespace, so paths such as "Invoices/Invoice" need no prefixes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KeinePraefixe = new Dictionary<string, string>();

    /// <summary>
    /// Eine Datei enthält eine oder mehrere Rechnungen. Jede Rechnung wird zusammen mit den für alle
    /// geltenden Angaben der Datei (Kopf, Parteien) einzeln gelesen.
    /// </summary>
    public static IReadOnlyList<Rechnung> LiesAlle(XDocument dok)
    {
        // A null document throws ArgumentNullException, while a document without a root element
        // becomes a LadeFehler.
        ArgumentNullException.ThrowIfNull(dok);
        XElement wurzel = dok.Root ?? throw new LadeFehler("Die Facturae-Datei ist leer.");
        // The root namespace is kept only for its version number, which VersionAusNamensraum reads
        // when FileHeader has no SchemaVersion.
        XNamespace ns = wurzel.Name.Namespace;

        // Die Elemente werden ohne Namensraum weiterverarbeitet; der Namensraum der Wurzel trägt die Version.
        XElement wrapper = new(wurzel);

        // wrapper is a deep copy of the root, so the renaming below leaves the caller's document
        // unchanged. Only elements in the root's own namespace lose it; elements from other
        // namespaces, such as an XML signature, keep theirs and are found later by local name.
        if (ns != XNamespace.None)
        {
            // ToList takes a snapshot of the descendants before any name changes, so the loop does
            // not run over a sequence it is altering.
            foreach (XElement e in wrapper.DescendantsAndSelf().Where(e => e.Name.Namespace == ns).ToList())
                e.Name = XName.Get(e.Name.LocalName);
        }

        // Only Invoice children of a top-level Invoices element count; a missing Invoices element
        // gives zero and the file is rejected.
        int anzahl = wrapper.Element("Invoices")?.Elements("Invoice").Count() ?? 0;
        if (anzahl == 0) throw new LadeFehler("Die Facturae-Datei enthält keine Rechnung.");
        // The limit is checked before any invoice is parsed, so a file with 501 invoices fails as
        // a whole instead of returning the first 500.
        if (anzahl > MaxRechnungen)
            throw new LadeFehler($"Die Datei enthält {anzahl} Rechnungen. Mehr als {MaxRechnungen} Rechnungen in einer Datei werden nicht verarbeitet.");

        List<Rechnung> ergebnis = new(anzahl);
        XElement invoices = wrapper.Element("Invoices")!;
        List<XElement> rechnungen = invoices.Elements("Invoice").ToList();
        // gemeinsam holds every root child except Invoices, including non-element nodes such as
        // comments; these are FileHeader, Parties and anything else at root level, and each
        // invoice gets its own copy of them.
        List<XNode> gemeinsam = wrapper.Nodes().Where(n => n is not XElement e || e.Name.LocalName != "Invoices").ToList();
        foreach (XElement rechnung in rechnungen)
        {
            // Each invoice gets a new root with the original root name and attributes, so its
            // reader never sees the other invoices and no Zustand state crosses between them.
            XElement w = new(wrapper.Name, wrapper.Attributes());
            // Elements are deep-copied for each invoice; other nodes are passed as they are.
            foreach (XNode n in gemeinsam) w.Add(n is XElement x ? new XElement(x) : n);
            // The Invoices wrapper keeps its attributes but contains just this one Invoice, which
            // lets Alles reach it with the fixed path Invoices/Invoice.
            w.Add(new XElement(invoices.Name, invoices.Attributes(), new XElement(rechnung)));
            // The namespace name is passed as a string because the copied tree no longer carries
            // it.
            ergebnis.Add(Lies(new XDocument(w), ns.NamespaceName));
        }
        return ergebnis;
    }

    private static Rechnung Lies(XDocument dok, string namensraum)
    {
        // The helper gets an empty prefix map because the reader's paths use no namespaced names.
        XmlZugriff z = new(dok, KeinePraefixe);
        Rechnung re = new();
        // One Zustand per invoice; all reading happens inside Alles, which fills re directly.
        new Zustand(z, re, namensraum).Alles();

        // Read only after Alles has finished, so both lists reflect the whole run over this
        // invoice.
        re.NichtAusgewertet = z.NichtGelesen();
        re.LeserHinweise.AddRange(z.Meldungen);
        return re;
    }

    /// <summary>
    /// Matches a v or V followed by two or three single digits separated by dot or underscore, for
    /// example "v3.2.2" or "v3_2".
    /// </summary>
    [GeneratedRegex(@"[vV](\d)[._](\d)(?:[._](\d))?")]
    private static partial Regex VersionImNamensraum();

    /// <summary>Die Versionsnummer aus dem Namensraum der Datei.</summary>
    private static string? VersionAusNamensraum(string ns)
    {
        // Example: a namespace containing "v3_2_1" gives "3.2.1", one containing "v3.2" gives
        // "3.2"; without a match the result is null and the specification text becomes plain
        // "Facturae".
        Match m = VersionImNamensraum().Match(ns);
        if (!m.Success) return null;
        return m.Groups[3].Success ? $"{m.Groups[1].Value}.{m.Groups[2].Value}.{m.Groups[3].Value}"
                                   : $"{m.Groups[1].Value}.{m.Groups[2].Value}";
    }

    /// <summary>
    /// Eine Versteuerung: Satz, Bemessungsgrundlage, Betrag und die Gegenwerte in Euro. Steht in den
    /// Steuerzeilen einer Position (TaxesOutputs/TaxesWithheld) und der Rechnung.
    /// </summary>
    private sealed record SteuerAngabe(string Typ, decimal? Satz, decimal Basis, decimal Betrag,
                                       decimal? BetragEuro, decimal? Zuschlag, decimal? ZuschlagBetrag, decimal? ZuschlagEuro);

    /// <summary>
    /// Der Sonderfall der Rechnung oder der Position (SpecialTaxableEvent): Code und Grund.
    /// </summary>
    private sealed record Ereignis(string? Code, string? Grund);

    /// <summary>
    /// An administrative centre of a party: code, role code, person name, description and address,
    /// gathered by Zentrum and turned into references and hints by Stellen.
    /// </summary>
    private sealed record Stelle(string? Code, string? Rolle, string? Name, string? Beschreibung, Anschrift? Anschrift);

    /// <summary>
    /// Holds the reading state of one invoice. Besides the constructor, Alles is its only public
    /// member; the collections below are filled by earlier steps and read by later ones, so the
    /// call order in Alles matters.
    /// </summary>
    private sealed class Zustand
    {
        // ---------------------------------------------------------------- Grundgerüst

        private XmlZugriff _z;
        /// <summary>
        /// Every section reader writes into this object, and later steps read values that earlier
        /// ones set there, such as Waehrung and Vorgaengerrechnungen.
        /// </summary>
        private Rechnung _re;
        /// <summary>
        /// Namespace name of the source root, used only as the fallback source of the schema
        /// version.
        /// </summary>
        private string _namensraum;

        /// <summary>
        /// Filled by Partei while reading BuyerParty and SellerParty, and consumed by Stellen at
        /// the end of Alles.
        /// </summary>
        private readonly List<Stelle> _stellenKaeufer = [];
        private readonly List<Stelle> _stellenVerkaeufer = [];

        // Sondertatbestände der einzelnen Versteuerungen (Steuerart und Satz), dazu der Sonderfall
        // der Rechnung als Ganzes.
        private readonly Dictionary<(string Typ, decimal? Satz), Ereignis> _ereignisse = [];
        /// <summary>
        /// Legal literal texts in document order; Ereignisse searches them for a reverse-charge
        /// phrase before the additional information texts.
        /// </summary>
        private readonly List<string> _legalLiterals = [];
        /// <summary>
        /// First free text that matches UmkehrMuster; Kategorie uses it for IVA rows without a rate
        /// and without any special event.
        /// </summary>
        private string? _ereignisInvoice;
        /// <summary>
        /// Invoice-level SpecialTaxableEvent; SteuerzeilenErzeugen falls back to it when no line
        /// event matches a tax row's type and rate.
        /// </summary>
        private Ereignis? _ereignisRechnung;

        public Zustand(XmlZugriff z, Rechnung r, string namensraum) { _z = z; _re = r; _namensraum = namensraum; }

        /// <summary>
        /// Formats an amount in the invoice currency, so it gives the intended result only after
        /// Alles has set Waehrung.
        /// </summary>
        private string B(decimal x) => Format.Betrag(x, _re.Waehrung);

        private void Hinweis(string? text, string? thema = null)
        {
            // Blank or null texts are dropped, so callers may pass optional values directly.
            if (!string.IsNullOrWhiteSpace(text)) _re.Hinweise.Add(new Hinweistext(text, thema));
        }

        public void Alles()
        {
            // All paths below are relative to this copy's root, which holds exactly one invoice
            // under Invoices/Invoice.
            XElement w = _z.Wurzel;

            // Signatur und Erweiterungen auf der Wurzelebene werden nicht ausgewertet.
            foreach (XElement e in w.Elements().Where(e => e.Name.LocalName is "Signature" or "Extensions")) _z.Markiere(e, true);

            XElement kopf = _z.Element(w, "FileHeader")!;
            XElement inv = _z.Element(w, "Invoices/Invoice")!;

            // Currency precedence: the invoice's own code, then the batch code in the file header,
            // then EUR. It is set first because B and several hints format amounts with it.
            _re.Waehrung = _z.Text(inv, "InvoiceIssueData/InvoiceCurrencyCode")
                ?? _z.Text(kopf, "Batch/InvoiceCurrencyCode")
                ?? "EUR"; // In Facturae ist EUR der Normalfall.
            // Example: SchemaVersion "3.2.2" gives "Facturae 3.2.2"; without SchemaVersion the
            // namespace version is used, and without either the text is just "Facturae".
            string? schemaversion = _z.Text(kopf, "SchemaVersion") ?? VersionAusNamensraum(_namensraum);
            _re.Spezifikation = schemaversion is null ? "Facturae" : "Facturae " + schemaversion;

            // InvoiceIssuerType sits in the file header but is passed in so Rechnungskopf can note
            // self-billing in its hint.
            Rechnungskopf(_z.Element(inv, "InvoiceHeader"), _z.Text(kopf, "InvoiceIssuerType"));
            Dateikopf(kopf);
            // Parties also fills the centre lists that Stellen uses at the end.
            Parteien(_z.Element(w, "Parties"));
            Ausstellung(_z.Element(inv, "InvoiceIssueData"));
            // LegalLiterals must run before Ereignisse, which searches the collected literals for
            // a reverse-charge phrase.
            LegalLiterals(inv);
            Ereignisse(inv);

            // Invoice-level taxes are read here but turned into rows only after Positionen,
            // because the line events recorded there decide the category of each row.
            List<SteuerAngabe> ausgang = SteuernLesen(_z.Element(inv, "TaxesOutputs"));
            List<SteuerAngabe> einbehalt = SteuernLesen(_z.Element(inv, "TaxesWithheld"));

            Positionen(_z.Element(inv, "Items"));
            SteuerzeilenErzeugen(ausgang);
            // Summen runs after SteuerzeilenErzeugen so that a missing TotalTaxOutputs can be
            // rebuilt from the rows.
            Summen(_z.Element(inv, "InvoiceTotals"), ausgang, einbehalt);
            // Zahlung comes before Abtretung, which sets aside, clears and possibly restores the
            // accounts read here.
            Zahlung(inv);
            Zusatzdaten(_z.Element(inv, "AdditionalData"));
            // FactoringAssignmentData is read from the file header, not from the invoice.
            Abtretung(_z.Element(kopf, "FactoringAssignmentData"));
            // Stellen runs last among the readers, after Parteien has set the seller party that
            // receives the centre codes as identifiers.
            Stellen();

            // Invoice-level Extensions are marked as handled without being interpreted.
            foreach (XElement e in _z.Elemente(inv, "Extensions")) _z.Markiere(e, true);
        }

        // ---------------------------------------------------------------- Rechnungskopf

        private void Rechnungskopf(XElement? h, string? ausstellerart)
        {
            // Number and series are combined by Nummer; the class decides the type code, while
            // document type, special classes and issuer type are collected into one hint.
            string? nummer = _z.Text(h, "InvoiceNumber");
            string? serie = _z.Text(h, "InvoiceSeriesCode");
            _re.Nummer = Nummer(serie, nummer);

            string? klasse = _z.Text(h, "InvoiceClass");
            string? dokumentart = _z.Text(h, "InvoiceDocumentType");

            _re.ArtCode = FacturaeCodes.RechnungsartCode(klasse);

            List<string> artText = [];
            // FC is skipped; any other document type is described in the hint.
            if (dokumentart is not null && !string.Equals(dokumentart, "FC", StringComparison.OrdinalIgnoreCase))
                artText.Add(FacturaeCodes.Dokumentart(dokumentart));
            // Only these four classes add a text; other classes are expressed through the type
            // code alone.
            if (klasse is not null && klasse.ToUpperInvariant() is "OC" or "CO" or "CR" or "CC")
                artText.Add(FacturaeCodes.Rechnungsklasse(klasse));
            // RE as issuer type means the buyer issued the invoice.
            if (ausstellerart is not null && ausstellerart.ToUpperInvariant() == "RE")
                artText.Add("Vom Rechnungsempfänger ausgestellt (Selbstfaktura)");
            // The parts form one hint separated by line breaks; nothing is added when none
            // applies.
            if (artText.Count > 0) Hinweis(string.Join("\n", artText), "Rechnungsart");

            // Berichtigung: die berichtigte Rechnung wird als Vorgängerrechnung geführt, Grund und
            // Verfahren erscheinen als Hinweis.
            if (_z.Element(h, "Corrective") is { } k) Korrektur(k);
        }

        /// <summary>
        /// A series ending in a letter or digit is joined with a hyphen, otherwise it is glued on.
        /// Example: "A" and "17" give "A-17", "F/" and "17" give "F/17"; with one part missing the
        /// other is returned, with both missing null.
        /// </summary>
        private static string? Nummer(string? serie, string? nummer)
            => serie is null ? nummer : nummer is null ? serie : char.IsLetterOrDigit(serie[^1]) ? serie + "-" + nummer : serie + nummer;

        private void Korrektur(XElement k)
        {
            // The corrected invoice's number is built like the invoice's own and, when present,
            // becomes a predecessor reference; Zusatzdaten later avoids adding the same number
            // again as RelatedInvoice.
            string? nummer = Nummer(_z.Text(k, "InvoiceSeriesCode"), _z.Text(k, "InvoiceNumber"));
            DateOnly? datum = Datum(k, "InvoiceIssueDate");
            if (nummer is not null) _re.Vorgaengerrechnungen.Add(new Referenz(nummer, datum));

            // The first line names the corrected invoice and its date when known, otherwise it is
            // a generic heading.
            List<string> zeilen = [nummer is null ? "Berichtigende Rechnung" : $"Berichtigende Rechnung zur Rechnung {nummer}{(datum is null ? "" : " vom " + Format.Datum(datum.Value))}"];

            string? grund = _z.Text(k, "ReasonCode");
            string? text = _z.Text(k, "ReasonDescription");
            // Example: if the lookup turns a code into a text different from the code, the line
            // shows that text followed by "(Code <code>)"; if it returns the code unchanged, the
            // free description is shown, or the bare code when there is no description.
            string aufloesung = FacturaeCodes.Korrekturgrund(grund);
            if (grund is not null || text is not null)
                zeilen.Add("Grund der Berichtigung: " + (aufloesung.Length > 0 && aufloesung != grund ? aufloesung : text ?? grund)
                           + (grund is not null && aufloesung != grund ? " (Code " + grund + ")" : ""));

            string? weiterer = _z.Text(k, "AdditionalReasonDescription");
            if (weiterer is not null) zeilen.Add(weiterer);

            string? methode = _z.Text(k, "CorrectionMethod");
            if (methode is not null) zeilen.Add("Berichtigungsverfahren: " + FacturaeCodes.Korrekturmethode(methode));
            // The method description is added only when no earlier line already contains it,
            // ignoring case, so a resolved method text is not shown twice.
            if (_z.Text(k, "CorrectionMethodDescription") is { } methodeText && !zeilen.Any(t => t.Contains(methodeText, StringComparison.OrdinalIgnoreCase)))
                zeilen.Add(methodeText);

            DateOnly? von = Datum(k, "TaxPeriod/StartDate");
            DateOnly? bis = Datum(k, "TaxPeriod/EndDate");
            // Both, one or neither end of the tax period may be given; Zeitraum formats each case.
            if (von is not null || bis is not null) zeilen.Add("Betroffener Steuerzeitraum: " + Zeitraum(von, bis));

            // All correction details form a single hint.
            Hinweis(string.Join("\n", zeilen), "Rechnungsberichtigung");
        }

        /// <summary>
        /// Example outputs: only an end date gives "bis &lt;date&gt;", only a start date "ab
        /// &lt;date&gt;", equal dates a single date, two different dates "&lt;start&gt; bis
        /// &lt;end&gt;"; with neither the result is empty.
        /// </summary>
        private static string Zeitraum(DateOnly? von, DateOnly? bis)
            => von is null ? (bis is null ? "" : $"bis {Format.Datum(bis.Value)}") : bis is null ? $"ab {Format.Datum(von.Value)}"
               : von == bis ? Format.Datum(von.Value) : $"{Format.Datum(von.Value)} bis {Format.Datum(bis.Value)}";

        // ---------------------------------------------------------------- der Stapel

        /// <summary>
        /// FileHeader/ThirdParty ist der Dritte, der im Auftrag des Rechnungsstellers die Rechnungen
        /// erstellt hat. Batch/BatchIdentifier ist die Stapelkennung der Datei.
        /// </summary>
        private void Dateikopf(XElement? kopf)
        {
            // Without a header nothing is reported.
            if (kopf is null) return;

            if (_z.Element(kopf, "ThirdParty") is { } dritter)
            {
                // The third party is read like any party but without a centre list, so its centres
                // are not collected.
                Partei p = Partei(dritter, null);
                string name = p.Name ?? "Unbekannt";
                // The NIF shown is the VAT ID when IstUstIdNr accepted the number, otherwise the
                // plain tax number.
                string? nif = p.UStIdNr ?? p.Steuernummer;
                Hinweis("Die Rechnung wurde von einem Dritten im Auftrag des Rechnungsstellers ausgestellt: "
                        + name + (nif is null ? "" : " (NIF " + nif + ")"), "Aussteller");
            }

            // Die Stapelkennung wird nur genannt, wenn die Datei mehr als eine Rechnung meldet oder die
            // Modalität L angegeben ist.
            string? stapel = _z.Text(kopf, "Batch/BatchIdentifier");
            // A missing count compares as false, so the batch identifier appears only for a count
            // above one or modality L.
            decimal? anzahl = _z.Dezimal(kopf, "Batch/InvoicesCount");
            if (stapel is not null && (anzahl > 1 || string.Equals(_z.Text(kopf, "Modality"), "L", StringComparison.OrdinalIgnoreCase)))
                Hinweis("Stapelkennung: " + stapel, "Facturae");

            // The whole header is marked as handled after the parts of interest have been read.
            _z.Markiere(kopf, true);
        }

        // ---------------------------------------------------------------- Parteien

        private void Parteien(XElement? p)
        {
            // Only seller and buyer pass centre lists, which Stellen later turns into references
            // and hints.
            _re.Verkaeufer = Partei(_z.Element(p, "SellerParty"), _stellenVerkaeufer);
            _re.Kaeufer = Partei(_z.Element(p, "BuyerParty"), _stellenKaeufer);
        }

        /// <summary>
        /// Eine Partei mit TaxIdentification, PersonTypeCode und ResidenceTypeCode, dazu LegalEntity für
        /// juristische und Individual für natürliche Personen. Die Verwaltungsstellen (AdministrativeCentres)
        /// werden in die übergebene Liste geschrieben.
        /// </summary>
        private Partei Partei(XElement? e, List<Stelle>? schreibeStellen)
        {
            // A missing party element yields an empty Partei rather than null.
            Partei p = new();
            if (e is null) return p;

            XElement ti = _z.Element(e, "TaxIdentification")!;
            string? nummer = _z.Text(ti, "TaxIdentificationNumber");
            string? person = _z.Text(ti, "PersonTypeCode");
            string? residenz = _z.Text(ti, "ResidenceTypeCode");
            // A number with a recognised country prefix goes to UStIdNr, any other to
            // Steuernummer, never to both.
            if (nummer is not null)
            {
                if (IstUstIdNr(nummer)) p.UStIdNr = nummer; else p.Steuernummer = nummer;
            }

            List<string> weitere = [];
            if (person is not null) weitere.Add(FacturaeCodes.Personenart(person));
            if (residenz is not null) weitere.Add(FacturaeCodes.Ansaessigkeit(residenz));
            // Person type and residence are merged into one comma-separated entry that then starts
            // the list; Kontakt may append further entries, and the list ends up in Rechtsform
            // joined by semicolons. Example: codes resolving to texts A and B plus a CNAE code
            // give "A, B; CNAE-Wirtschaftszweig <code>".
            string herkunft = string.Join(", ", weitere);
            weitere.Clear();
            if (herkunft.Length > 0) weitere.Add(herkunft);

            if (_z.Text(e, "PartyIdentification") is { } kennung)
                p.Kennungen.Add(new Kennung(kennung, "Partei-Kennung"));

            XElement? juristisch = _z.Element(e, "LegalEntity");
            XElement? natuerlich = _z.Element(e, "Individual");
            // Address and contact come from LegalEntity when present, otherwise from Individual.
            XElement? personenDaten = juristisch ?? natuerlich;

            if (juristisch is not null)
            {
                p.Name = _z.Text(juristisch, "CorporateName");
                p.Handelsname = _z.Text(juristisch, "TradeName");
                p.Registernummer = Register(_z.Element(juristisch, "RegistrationData"));
            }
            else if (natuerlich is not null)
            {
                // For a natural person the name is the given name and both surnames, with missing
                // parts skipped.
                p.Name = Verbinde(" ", _z.Text(natuerlich, "Name"), _z.Text(natuerlich, "FirstSurname"), _z.Text(natuerlich, "SecondSurname"));
            }

            if (personenDaten is not null)
            {
                // The Spanish address wins; the overseas address is used only if the Spanish one
                // is missing or empty.
                p.Anschrift = Anschrift(_z.Element(personenDaten, "AddressInSpain")) ?? Anschrift(_z.Element(personenDaten, "OverseasAddress"));
                Kontakt(p, _z.Element(personenDaten, "ContactDetails"), weitere);
            }

            p.Rechtsform = weitere.Count == 0 ? null : string.Join("; ", weitere);

            // Centres are collected only when the caller passes a list; the third party and the
            // assignee pass null.
            if (schreibeStellen is not null)
                foreach (XElement c in _z.Elemente(e, "AdministrativeCentres/AdministrativeCentre"))
                    schreibeStellen.Add(Zentrum(c));

            return p;
        }

        /// <summary>
        /// Eine Identifikationsnummer mit vorangestelltem Ländercode gilt als USt-IdNr.
        /// </summary>
        private static bool IstUstIdNr(string nif)
            => nif.Length >= 8 && char.IsAsciiLetterUpper(nif[0]) && char.IsAsciiLetterUpper(nif[1])
               && Laender.TryGet(nif[..2], out _);

        /// <summary>
        /// Die Registerangaben werden zu einem Text zusammengefasst.
        /// </summary>
        private string? Register(XElement? d)
        {
            // Each register part gets its label; missing parts stay null and Verbinde drops them,
            // so the result is null when no part is present. Example: location M and volume 12
            // give "Handelsregister M, Band 12".
            if (d is null) return null;
            List<string?> a = [];
            string? ort = _z.Text(d, "RegisterOfCompaniesLocation");
            a.Add(ort is null ? null : "Handelsregister " + ort);
            string? vol = _z.Text(d, "Volume");
            a.Add(vol is null ? null : "Band " + vol);
            string? buch = _z.Text(d, "Book");
            a.Add(buch is null ? null : "Buch " + buch);
            string? folio = _z.Text(d, "Folio");
            a.Add(folio is null ? null : "Folio " + folio);
            string? sektion = _z.Text(d, "Section");
            a.Add(sektion is null ? null : "Sektion " + sektion);
            string? blatt = _z.Text(d, "Sheet");
            a.Add(blatt is null ? null : "Blatt " + blatt);
            a.Add(_z.Text(d, "AdditionalRegistrationData"));

            return Verbinde(", ", [.. a]);
        }

        private Anschrift? Anschrift(XElement? a)
        {
            // Town is preferred over PostCodeAndTown; an address with nothing filled becomes null,
            // which lets callers fall back to another address with ??.
            if (a is null) return null;
            Anschrift ad = new()
            {
                Zeile1 = _z.Text(a, "Address"),
                Plz = _z.Text(a, "PostCode"),
                Ort = _z.Text(a, "Town") ?? _z.Text(a, "PostCodeAndTown"),
                Region = _z.Text(a, "Province"),
                Land = FacturaeCodes.Land(_z.Text(a, "CountryCode"))
            };
            return ad.IstLeer ? null : ad;
        }

        private void Kontakt(Partei p, XElement? c, List<string> weitere)
        {
            if (c is null) return;

            // Phone and fax share the Telefon field: phone X and fax Y give "X, Fax Y", and either
            // one alone is kept as well.
            string? tel = _z.Text(c, "Telephone");
            string? fax = _z.Text(c, "TeleFax");
            Kontakt kontakt = new Kontakt
            {
                Name = _z.Text(c, "ContactPersons"),
                Telefon = Verbinde(", ", tel, fax is null ? null : "Fax " + fax),
                Email = _z.Text(c, "ElectronicMail"),
            };
            // A contact with nothing filled is stored as null.
            p.Kontakt = kontakt.IstLeer ? null : kontakt;

            if (_z.Text(c, "WebAddress") is { } web) p.ElektronischeAdresse = web;
            // Business sector, municipality code and further contact text go into the caller's
            // list, which ends up in Rechtsform.
            if (_z.Text(c, "CnoCnae") is { } wirtschaft) weitere.Add("CNAE-Wirtschaftszweig " + wirtschaft);
            if (_z.Text(c, "INETownCode") is { } statistik) weitere.Add("INE-Gemeindecode " + statistik);
            if (_z.Text(c, "AdditionalContactDetails") is { } kontaktText) weitere.Add("Weitere Kontaktangaben: " + kontaktText);
        }

        /// <summary>
        /// Verwaltungseinheiten (DIR3). RoleTypeCode sagt, in welcher Eigenschaft sie in der Rechnung steht.
        /// </summary>
        private Stelle Zentrum(XElement c)
        {
            // A centre may carry a person's name split into given name and surnames, joined as for
            // individuals.
            string? name = Verbinde(" ", _z.Text(c, "Name"), _z.Text(c, "FirstSurname"), _z.Text(c, "SecondSurname"));
            Anschrift? ad = Anschrift(_z.Element(c, "AddressInSpain")) ?? Anschrift(_z.Element(c, "OverseasAddress"));
            Partei zweck = new();
            Kontakt(zweck, _z.Element(c, "ContactDetails"), []);
            _z.Text(c, "PhysicalGLN");
            _z.Text(c, "LogicalOperationalPoint");
            // Code and role are kept raw; Stellen resolves the role through FacturaeCodes when it
            // builds texts.
            return new Stelle(_z.Text(c, "CentreCode"), _z.Text(c, "RoleTypeCode"), name, _z.Text(c, "CentreDescription"), ad);
        }

        private void Stellen()
        {
            // Buyer centres with a code form the buyer reference as short role text plus code,
            // joined with " · "; if no centre has a code the joined string is empty and is reset
            // to null.
            if (_stellenKaeufer.Count > 0)
            {
                _re.Kaeuferreferenz = string.Join(" · ", _stellenKaeufer
                    .Where(s => s.Code is not null)
                    .Select(s => FacturaeCodes.StelleKurz(s.Rolle) + " " + s.Code));
                if (_re.Kaeuferreferenz.Length == 0) _re.Kaeuferreferenz = null;
                StellenHinweis("Verwaltungsstellen des Rechnungsempfängers (DIR3)", _stellenKaeufer);
            }

            // Seller centres with a code become identifiers of the seller party, labelled with the
            // role text.
            foreach (Stelle s in _stellenVerkaeufer.Where(s => s.Code is not null))
                _re.Verkaeufer.Kennungen.Add(new Kennung(s.Code!, FacturaeCodes.Stelle(s.Rolle)));
            if (_stellenVerkaeufer.Count > 0) StellenHinweis("Verwaltungsstellen des Rechnungsstellers", _stellenVerkaeufer);
        }

        private void StellenHinweis(string titel, List<Stelle> stellen)
        {
            List<string> zeilen = [];
            foreach (Stelle s in stellen)
            {
                // Each line shows short role and code, then description, name and address; a
                // centre with none of the last three is left out even if it has a code.
                string? ad = s.Anschrift is null ? null
                    : Verbinde(", ", s.Anschrift.Zeile1, Verbinde(" ", s.Anschrift.Plz, s.Anschrift.Ort), s.Anschrift.Region);
                string? zeile = Verbinde("; ", s.Beschreibung, s.Name, ad);
                if (zeile is not null)
                    zeilen.Add(FacturaeCodes.StelleKurz(s.Rolle) + (s.Code is null ? "" : " " + s.Code) + ": " + zeile);
            }
            if (zeilen.Count > 0) Hinweis(titel + "\n" + string.Join("\n", zeilen), "Verwaltungsstellen");
        }

        // ---------------------------------------------------------------- Ausstellung und Währung

        private void Ausstellung(XElement? a)
        {
            // Each date goes through Datum, which records unparseable values as reader hints and
            // yields null.
            _re.Datum = Datum(a, "IssueDate");
            _re.Lieferdatum = Datum(a, "OperationDate");
            _re.ZeitraumVon = Datum(a, "InvoicingPeriod/StartDate");
            _re.ZeitraumBis = Datum(a, "InvoicingPeriod/EndDate");

            // Steuerwährung, wenn sie von der Rechnungswährung abweicht, und der Wechselkurs.
            string? ziel = _z.Text(a, "TaxCurrencyCode");
            // The tax currency is kept only when it differs from the invoice currency, compared
            // case-insensitively; equal codes leave SteuerWaehrung unset.
            if (ziel is not null && !string.Equals(ziel, _re.Waehrung, StringComparison.OrdinalIgnoreCase))
                _re.SteuerWaehrung = ziel;

            decimal? kurs = _z.Dezimal(a, "ExchangeRateDetails/ExchangeRate");
            DateOnly? kursdatum = Datum(a, "ExchangeRateDetails/ExchangeRateDate");
            // The rate hint names the currency pair only when a separate tax currency was found
            // above.
            if (kurs is not null)
                Hinweis("Wechselkurs: " + Format.Menge(kurs.Value) + (kursdatum is null ? "" : " vom " + Format.Datum(kursdatum.Value))
                        + (_re.SteuerWaehrung is null ? "" : $" ({_re.Waehrung} in {_re.SteuerWaehrung})"), "Währung");

            // Post code and description of the place of issue are joined with a space; either one
            // alone is enough for the hint.
            string? ort = Verbinde(" ", _z.Text(a, "PlaceOfIssue/PostCode"), _z.Text(a, "PlaceOfIssue/PlaceOfIssueDescription"));
            if (ort is not null) Hinweis("Ausstellungsort: " + ort, "Facturae");

            _z.Text(a, "LanguageName");
        }

        // ---------------------------------------------------------------- Rechtliche Angaben

        /// <summary>LegalLiterals sind rechtliche Angaben in freier Form. Die Rechnung zeigt sie als Hinweise.</summary>
        private void LegalLiterals(XElement? inv)
        {
            // Each legal reference becomes a hint and is also kept for the reverse-charge search
            // in Ereignisse.
            foreach (string text in _z.Texte(inv, "LegalLiterals/LegalReference"))
            {
                _legalLiterals.Add(text);
                Hinweis(text, "ABL");
            }
        }

        // ---------------------------------------------------------------- Sonderfälle der Versteuerung

        /// <summary>
        /// Der Sonderfall der Rechnung als Ganzes und ein Freitext, der die Steuerschuldnerschaft des
        /// Rechnungsempfängers beschreibt.
        /// </summary>
        private void Ereignisse(XElement inv)
        {
            // Legal literals are searched before the additional information texts, so a match
            // among them wins.
            _ereignisRechnung = Sonderfall(_z.Element(inv, "SpecialTaxableEvent"));
            _ereignisInvoice = _legalLiterals.Concat(_z.Texte(inv, "AdditionalData/InvoiceAdditionalInformation")).FirstOrDefault(Umkehr);
        }

        private Ereignis? Sonderfall(XElement? e)
        {
            // A missing event element gives null, meaning no special case.
            if (e is null) return null;
            return new Ereignis(_z.Text(e, "SpecialTaxableEventCode"), _z.Text(e, "SpecialTaxableEventReason"));
        }

        /// <summary>
        /// True when the Spanish, English or German phrase for reverse charge appears anywhere in
        /// the text, ignoring case.
        /// </summary>
        private static bool Umkehr(string text) => UmkehrMuster().IsMatch(text);

        /// <summary>Steuerklasse und ggf. erklärender Text einer Versteuerung nach TaxTypeCode und den Sonderfällen.</summary>
        private (string Kategorie, string? Grund) Kategorie(string typ, decimal? satz, Ereignis? ereignis)
        {
            // Ein Steuersatz über null macht die Versteuerung.
            if (satz is > 0) return ("S", null);

            // With a zero or missing rate an event decides: a reason mentioning reverse charge
            // gives AE, code 02 gives O, and code 01 or any other code gives E, each carrying the
            // reason. Example: rate 0, code "02", reason "X" give ("O", "X").
            if (ereignis is not null)
            {
                if (ereignis.Grund is not null && UmkehrMuster().IsMatch(ereignis.Grund)) return ("AE", ereignis.Grund);
                return ereignis.Code?.Trim() switch
                {
                    "01" => ("E", ereignis.Grund),   // Steuerbefreiung
                    "02" => ("O", ereignis.Grund),   // Nicht steuerpflichtiger Umsatz
                    _ => ("E", ereignis.Grund),
                };
            }

            // IVA ohne Satz, aber mit einem Hinweis auf die Steuerschuldnerschaft des Empfängers.
            if (typ == "01" && _ereignisInvoice is not null) return ("AE", _ereignisInvoice);

            // Everything else falls to Z, such as IVA at rate 0 with no event and no
            // reverse-charge text, or another tax type without a positive rate and without an
            // event.
            return ("Z", null);
        }

        // ---------------------------------------------------------------- Steuerlinien

        /// <summary>
        /// Steuerzeilen aus TaxesOutputs oder TaxesWithheld (je Tax); die Steuerart liegt in TaxTypeCode.
        /// </summary>
        private List<SteuerAngabe> SteuernLesen(XElement? container)
        {
            // Each Tax element becomes one entry; a missing type code defaults to 01 (IVA) and a
            // missing base or amount to 0, while rate, euro equivalents and surcharge values stay
            // null when absent.
            List<SteuerAngabe> ergebnis = [];
            foreach (XElement t in _z.Elemente(container, "Tax"))
            {
                _z.Text(t, "TaxableBase/EquivalentInEuros");
                ergebnis.Add(new SteuerAngabe(
                    _z.Text(t, "TaxTypeCode") ?? "01",
                    _z.Dezimal(t, "TaxRate"),
                    _z.Dezimal(t, "TaxableBase/TotalAmount") ?? 0,
                    _z.Dezimal(t, "TaxAmount/TotalAmount") ?? 0,
                    _z.Dezimal(t, "TaxAmount/EquivalentInEuros"),
                    _z.Dezimal(t, "EquivalenceSurcharge"),
                    _z.Dezimal(t, "EquivalenceSurchargeAmount/TotalAmount"),
                    _z.Dezimal(t, "EquivalenceSurchargeAmount/EquivalentInEuros")));
            }
            return ergebnis;
        }

        /// <summary>
        /// Die Steuerzeilen der Rechnung, dazu je eine Zeile für den Ausgleichszuschlag.
        /// </summary>
        private void SteuerzeilenErzeugen(List<SteuerAngabe> ausgang)
        {
            // Rows follow the document order of the invoice-level taxes.
            foreach (SteuerAngabe t in ausgang)
            {
                // A line event recorded for the same type and rate takes precedence over the
                // invoice-level event; with neither, Kategorie receives null.
                Ereignis? ereignis = (_ereignisse.TryGetValue((t.Typ, t.Satz), out Ereignis? doppel) ? doppel : null)
                    ?? _ereignisRechnung;

                (string kat, string? befreiungsgrund) = Kategorie(t.Typ, t.Satz, ereignis);
                _re.Steuern.Add(new Steuerzeile
                {
                    Kategorie = kat,
                    Satz = t.Satz,
                    Basis = t.Basis,
                    Betrag = t.Betrag,
                    Befreiungsgrund = befreiungsgrund,
                    Steuerart = FacturaeCodes.SteuerartKurz(t.Typ),
                });

                // A surcharge row follows its tax row when the surcharge rate is above zero or its
                // amount is non-zero; it reuses the tax base and has category S.
                if (t.Zuschlag is > 0 || t.ZuschlagBetrag is { } zb && zb != 0)
                    _re.Steuern.Add(new Steuerzeile
                    {
                        Kategorie = "S", // Recargo de Equivalencia
                        Satz = t.Zuschlag,
                        Basis = t.Basis,
                        Betrag = t.ZuschlagBetrag ?? 0,
                        Steuerart = FacturaeCodes.Ausgleichszuschlag,
                    });
            }
        }

        // ---------------------------------------------------------------- Summen

        private void Summen(XElement? t, List<SteuerAngabe> ausgang, List<SteuerAngabe> einbehalt)
        {
            // Header totals are copied as given; the gross total and the payable amount are
            // derived, while withholdings, subsidies and prepayments are collected into Einbehalt
            // and Vorauszahlung with a hint for each.
            Summen s = _re.Summen;
            s.Positionen = _z.Dezimal(t, "TotalGrossAmount");
            s.Abschlaege = _z.Dezimal(t, "TotalGeneralDiscounts");
            s.Zuschlaege = _z.Dezimal(t, "TotalGeneralSurcharges");
            s.Netto = _z.Dezimal(t, "TotalGrossAmountBeforeTaxes");
            s.Steuer = _z.Dezimal(t, "TotalTaxOutputs");
            decimal einbehaltSumme = _z.Dezimal(t, "TotalTaxesWithheld") ?? 0m;
            decimal? endbetrag = _z.Dezimal(t, "InvoiceTotal");

            // Ab- und Zuschläge auf die ganze Rechnung.
            foreach (XElement d in _z.Elemente(t, "GeneralDiscounts/Discount"))
                _re.ZuAbschlaege.Add(ZuAbschlag(d, false, "Discount", s.Positionen));
            // General discounts and charges use TotalGrossAmount as their base.
            foreach (XElement c in _z.Elemente(t, "GeneralSurcharges/Charge"))
                _re.ZuAbschlaege.Add(ZuAbschlag(c, true, "Charge", s.Positionen));

            // Fehlt die Steuersumme, wird sie aus den Steuerzeilen gebildet. Der Endbetrag der Datei wird nur
            // übernommen, wenn er weder zu Netto plus Steuer noch zu diesem Betrag abzüglich Einbehalt passt.
            decimal? nettoWarenwert = s.Netto, steuer = s.Steuer ?? (_re.Steuern.Count > 0 ? _re.Steuern.Sum(x => x.Betrag) : default(decimal?));
            // Steuer falls back to the sum of all tax rows, including surcharge rows; with no rows
            // it stays null and the file's InvoiceTotal is taken as it is.
            if (nettoWarenwert is not null && steuer is not null)
            {
                decimal brutto = nettoWarenwert.Value + steuer.Value;
                // Example: net 100, tax 21, withheld 15. An InvoiceTotal of 121 or 106 lies within
                // 0.01 of 121 or of 121 - 15, so 121 is used; an InvoiceTotal of 130 matches
                // neither and is kept.
                s.Brutto = endbetrag is not null && Math.Abs(endbetrag.Value - brutto) > 0.01m && Math.Abs(endbetrag.Value - (brutto - einbehaltSumme)) > 0.01m ? endbetrag : brutto;
            }
            else s.Brutto = endbetrag;

            // einbehaltGesamt gathers TotalTaxesWithheld, subsidies and AmountsWithheld into one
            // deduction.
            decimal einbehaltGesamt = 0m;

            // Einbehaltene Steuern als Hinweise, je Steuerart oder als Gesamtbetrag.
            if (einbehaltSumme != 0 || einbehalt.Count > 0)
            {
                // Each withheld tax gets its own hint; the amount added to the deduction comes
                // from TotalTaxesWithheld, not from summing these entries.
                foreach (SteuerAngabe w in einbehalt)
                {
                    Hinweis($"Einbehaltene Steuer ({FacturaeCodes.SteuerartName(w.Typ)})"
                            + (w.Satz is { } satz ? " " + Format.Prozent(satz) : "") + $": {B(w.Betrag)}"
                            + (w.Basis != 0 ? " auf eine Bemessungsgrundlage von " + B(w.Basis) : "")
                            + ". Der Betrag wird vom Rechnungsbetrag abgezogen und steht in der Summe unter „Einbehalt / Abzug“.", "Einbehalt");
                }

                // Without detailed entries a single hint reports the total.
                if (einbehalt.Count == 0 && einbehaltSumme != 0)
                    Hinweis("Einbehaltene Steuern: " + B(einbehaltSumme)
                            + ". Der Betrag wird vom Rechnungsbetrag abgezogen und steht in der Summe unter „Einbehalt / Abzug“.", "Einbehalt");
                einbehaltGesamt += einbehaltSumme;
            }

            // Anzahlungen
            decimal? vorbelegt = _z.Dezimal(t, "TotalPaymentsOnAccount");
            // voraus sums the individual payments on account; it is used when
            // TotalPaymentsOnAccount is missing and to test whether that total already leaves out
            // the subsidies.
            decimal voraus = 0m;
            foreach (XElement z in _z.Elemente(t, "PaymentsOnAccount/PaymentOnAccount"))
            {
                decimal betrag = _z.Dezimal(z, "PaymentOnAccountAmount") ?? 0m;
                voraus += betrag;
                DateOnly? datum = Datum(z, "PaymentOnAccountDate");
                Hinweis($"Anzahlung{(datum is null ? "" : " vom " + Format.Datum(datum.Value))}: {B(betrag)}. Der Betrag steht in der Summe unter „Bereits gezahlt“.", "Anzahlung");
            }

            decimal zuschuss = 0m;
            // Each subsidy gets a hint and adds to zuschuss, which later joins the deduction.
            foreach (XElement z in _z.Elemente(t, "Subsidies/Subsidy"))
            {
                decimal betrag = _z.Dezimal(z, "SubsidyAmount") ?? 0m;
                decimal? satz = _z.Dezimal(z, "SubsidyRate");
                zuschuss += betrag;
                Hinweis($"Zuschuss: {_z.Text(z, "SubsidyDescription") ?? "Subvention"}"
                        + (satz is null ? "" : " (" + Format.Prozent(satz.Value) + ")") + $": {B(betrag)}"
                        + ". Der Betrag wird abgezogen und steht in der Summe unter „Einbehalt / Abzug“.", "Zuschuss");
            }

            // Enthält TotalPaymentsOnAccount die Zuschüsse, werden sie dort herausgerechnet; die Zuschüsse
            // zählen zum Abzug.
            decimal vorauszahlung = 0m;
            if (vorbelegt is { } vb)
            {
                // Example: payments of 50 and a subsidy of 10. A total of 50 matches the payments
                // alone and not payments plus subsidy, so 50 is kept; a total of 60 includes the
                // subsidy, so 60 - 10 = 50. Without subsidies the total is used unchanged.
                if (zuschuss != 0 && Math.Abs(vb - voraus) <= 0.01m && Math.Abs(vb - (voraus + zuschuss)) > 0.01m)
                    vorauszahlung += vb;
                else
                    vorauszahlung += vb - zuschuss;
            }
            else
            {
                vorauszahlung += voraus;
            }
            // Subsidies count as a deduction whichever way the prepayment was computed.
            einbehaltGesamt += zuschuss;

            // A general withholding amount adds to the deduction; reason and rate only shape the
            // hint.
            if (_z.Dezimal(t, "AmountsWithheld/WithholdingAmount") is { } einzug)
            {
                string? grund = _z.Text(t, "AmountsWithheld/WithholdingReason");
                decimal? satz = _z.Dezimal(t, "AmountsWithheld/WithholdingRate");
                einbehaltGesamt += einzug;
                Hinweis($"Einbehalt{(grund is null ? "" : " (" + grund + ")")}{(satz is null ? "" : " " + Format.Prozent(satz.Value))}: {B(einzug)}. Der Betrag wird abgezogen und steht in der Summe unter „Einbehalt / Abzug“.", "Einbehalt");
            }

            // A sum of zero, including the case where nothing was found, is stored as null.
            s.Vorauszahlung = vorauszahlung == 0 ? null : vorauszahlung;
            s.Einbehalt = einbehaltGesamt == 0 ? null : einbehaltGesamt;

            // Auslagen für Dritte (Suplidos) und Finanzierungskosten werden als Drittzahlungen geführt.
            decimal? auslagen = _z.Dezimal(t, "TotalReimbursableExpenses");
            decimal auslageSumme = 0m;
            // The element name repeats inside its container. Each expense becomes a third-party
            // payment that names the seller party's NIF when given; both party elements are marked
            // as handled.
            foreach (XElement r in _z.Elemente(t, "ReimbursableExpenses/ReimbursableExpenses"))
            {
                decimal betrag = _z.Dezimal(r, "ReimbursableExpensesAmount") ?? 0m;
                auslageSumme += betrag;
                _z.Markiere(_z.Element(r, "ReimbursableExpensesSellerParty"), true);
                _z.Markiere(_z.Element(r, "ReimbursableExpensesBuyerParty"), true);
                string? drittnif = _z.Text(r, "ReimbursableExpensesSellerParty/TaxIdentificationNumber");
                _re.Drittzahlungen.Add(new Drittzahlung("Suplidos", betrag,
                    "Auslagen für Dritte (Suplidos)" + (drittnif is null ? "" : ", NIF " + drittnif)));
            }
            // The header total is used only when nothing was added above and it is non-zero.
            if (_re.Drittzahlungen.Count == 0 && auslagen is { } aus && aus != 0)
                _re.Drittzahlungen.Add(new Drittzahlung("Suplidos", aus, "Auslagen für Dritte (Suplidos)"));
            // Financing costs become a separate third-party payment when non-zero.
            if (_z.Dezimal(t, "TotalFinancialExpenses") is { } kosten && kosten != 0)
                _re.Drittzahlungen.Add(new Drittzahlung("Finanzierungskosten", kosten, "Finanzierungskosten"));

            // Payable amount precedence: TotalExecutableAmount, then TotalOutstandingAmount, then
            // the derived gross total.
            s.Zahlbetrag = _z.Dezimal(t, "TotalExecutableAmount") ?? _z.Dezimal(t, "TotalOutstandingAmount") ?? s.Brutto;
            _z.Text(t, "TotalOutstandingAmount");

            // Die Steuer in Steuerwährung, wenn mindestens eine Zeile einen Gegenwert hat.
            List<decimal?> gegenwerte = [.. ausgang.Select(x => x.BetragEuro), .. ausgang.Select(x => x.ZuschlagEuro)];
            // Euro equivalents of tax and surcharge amounts are summed with missing ones as zero,
            // but only when a separate tax currency exists and at least one equivalent is given.
            // Example: equivalents 21.00 and 5.20 plus one missing give 26.20.
            if (_re.SteuerWaehrung is not null && gegenwerte.Any(x => x is not null))
                s.SteuerInSteuerwaehrung = gegenwerte.Sum(x => x ?? 0);
        }

        /// <summary>
        /// Builds a discount or charge from elements named with the prefix, e.g. DiscountReason,
        /// DiscountRate and DiscountAmount; a missing amount becomes 0, and basis is the caller's
        /// reference amount.
        /// </summary>
        private ZuAbschlag ZuAbschlag(XElement e, bool zuschlag, string praefix, decimal? basis)
            => new()
            {
                IstZuschlag = zuschlag,
                Grund = _z.Text(e, praefix + "Reason"),
                Prozent = _z.Dezimal(e, praefix + "Rate"),
                Betrag = _z.Dezimal(e, praefix + "Amount") ?? 0m,
                Basis = basis,
            };

        // ---------------------------------------------------------------- Positionen

        /// <summary>Bezugsarten der Positionen: Elementname, Anzeigetext und das Feld der Rechnung, in das
        /// ein für alle Positionen gleicher Wert übernommen wird.</summary>
        private static readonly (string Art, string Anzeige, string? Vorgabe)[] Bezugsarten =
        [
            ("PurchaseOrderReference", "Bestellung", "Bestell"),
            ("ReceiverTransactionReference", "Vorgang (Käufer)", "Bestell"),
            ("ReceiverContractReference", "Vertrag (Käufer)", "Vertrag"),
            ("IssuerContractReference", "Vertrag (Verkäufer)", "Vertrag"),
            ("IssuerTransactionReference", "Vorgang (Verkäufer)", "Auftrag"),
            ("DeliveryNotes", "Lieferschein", "Liefer"),
            ("FileReference", "Aktenzeichen", null),
        ];

        /// <summary>Ein Bezug einer Position, für den Abgleich und den Rückbezug auf die Rechnungsebene.</summary>
        private sealed record Bezug(string Art, string Wert);

        /// <summary>
        /// Each InvoiceLine becomes a position counted from 1, and the count serves as Id when
        /// SequenceNumber is missing; references go into merk for the decision below.
        /// </summary>
        private void Positionen(XElement? items)
        {
            List<(Position Position, Bezug Bezug)> merk = [];
            int lfd = 0;
            foreach (XElement e in _z.Elemente(items, "InvoiceLine"))
            {
                lfd++;
                _re.Positionen.Add(Position(e, lfd, merk));
            }

            // Tragen alle Positionen denselben Bezug, gilt er für die Rechnung; sonst steht er an der Position.
            foreach ((string art, string anzeige, string? kopf) in Bezugsarten)
            {
                // Each position adds at most one reference per kind, so a match count equal to the
                // position count means every position has this kind.
                List<(Position Position, Bezug Bezug)> treffer = merk.Where(b => b.Bezug.Art == art).ToList();
                if (treffer.Count == 0) continue;

                // Example: three lines all with order reference "P1" and no Bestellnummer yet set
                // it on the invoice; if one line says "P2", each line shows its own value instead.
                // Kinds without a header field, such as FileReference, stay on the lines.
                if (treffer.Count == _re.Positionen.Count && treffer.Select(w => w.Bezug.Wert).Distinct().Count() == 1 && kopf is not null && KopfBezugFrei(kopf))
                    KopfBezugSetzen(kopf, treffer[0].Bezug.Wert);
                else
                    foreach ((Position p, Bezug b) in treffer) p.Zusatzangaben.Add(new Merkmal(anzeige, b.Wert));
            }
        }

        /// <summary>
        /// A header field counts as free only while empty, and an unknown key never does. Two kinds
        /// share Bestell and two share Vertrag, so the kind listed first in Bezugsarten can take
        /// the field and the second then stays on the lines.
        /// </summary>
        private bool KopfBezugFrei(string kopf) => kopf switch
        {
            "Bestell" => _re.Bestellnummer is null,
            "Vertrag" => _re.Vertragsnummer is null,
            "Auftrag" => _re.Auftragsnummer is null,
            "Liefer" => _re.Lieferavis is null,
            _ => false,
        };

        /// <summary>
        /// Writes the value into the header field named by the key; unknown keys are ignored.
        /// </summary>
        private void KopfBezugSetzen(string kopf, string wert)
        {
            switch (kopf)
            {
                case "Bestell": _re.Bestellnummer = wert; break;
                case "Vertrag": _re.Vertragsnummer = wert; break;
                case "Auftrag": _re.Auftragsnummer = wert; break;
                case "Liefer": _re.Lieferavis = wert; break;
            }
        }

        /// <summary>
        /// Eine Position mit ihren Erweiterungen: jeder Blattwert einer Erweiterung wird als Merkmal an
        /// der Position gezeigt.
        /// </summary>
        private Position Position(XElement e, int lfd, List<(Position, Bezug)>? bezuege)
        {
            // The position itself is built by the four-argument overload; this one adds every
            // non-blank leaf of the line Extensions as a feature and marks each extension as
            // handled. Example: a leaf Note with text "abc" gives the feature "Erweiterung Note"
            // with "abc".
            Position p = Position(e, lfd, bezuege, 0);
            foreach (XElement ext in _z.Elemente(e, "Extensions"))
            {
                foreach (XElement blatt in ext.Descendants().Where(d => !d.HasElements && !string.IsNullOrWhiteSpace(d.Value)))
                    p.Zusatzangaben.Add(new Merkmal("Erweiterung " + blatt.Name.LocalName, blatt.Value.Trim()));
                _z.Markiere(ext, true);
            }
            return p;
        }

        /// <summary>
        /// Builds the position proper; missing quantity and price become 0, and the unit goes
        /// through the code lookup.
        /// </summary>
        private Position Position(XElement e, int lfd, List<(Position, Bezug)>? bezuege, int ohneErweiterungen)
        {
            Position p = new()
            {
                Id = _z.Text(e, "SequenceNumber") ?? lfd.ToString(CultureInfo.InvariantCulture),
                Bezeichnung = _z.Text(e, "ItemDescription"),
                Menge = _z.Dezimal(e, "Quantity") ?? 0,
                Einheit = FacturaeCodes.Einheit(_z.Text(e, "UnitOfMeasure")),
                Preis = _z.Dezimal(e, "UnitPriceWithoutTax") ?? 0,
                ArtikelnrVerkaeufer = _z.Text(e, "ArticleCode"),
                Notiz = _z.Text(e, "AdditionalLineItemInformation"),
                ZeitraumVon = Datum(e, "LineItemPeriod/StartDate"),
                ZeitraumBis = Datum(e, "LineItemPeriod/EndDate"),
            };

            // Ab- und Zuschläge auf der Position, bezogen auf TotalCost.
            decimal? basis = _z.Dezimal(e, "TotalCost");
            // Line discounts and charges use TotalCost as their base.
            foreach (XElement a in _z.Elemente(e, "DiscountsAndRebates/Discount")) p.ZuAbschlaege.Add(ZuAbschlag(a, false, "Discount", basis));
            foreach (XElement a in _z.Elemente(e, "Charges/Charge")) p.ZuAbschlaege.Add(ZuAbschlag(a, true, "Charge", basis));
            // The position amount is GrossAmount, else TotalCost, else 0.
            p.Betrag = _z.Dezimal(e, "GrossAmount") ?? basis ?? 0;

            // Die Steuern und der Sonderfall der Position.
            List<SteuerAngabe> steuer = SteuernLesen(_z.Element(e, "TaxesOutputs"));
            List<SteuerAngabe> einbehalt = SteuernLesen(_z.Element(e, "TaxesWithheld"));
            Ereignis? sonder = Sonderfall(_z.Element(e, "SpecialTaxableEvent"));

            // The main tax is the first IVA entry (type 01), else the first tax of any kind; it
            // supplies the position's category and rate.
            SteuerAngabe? haupt =
                steuer.FirstOrDefault(t => t.Typ == "01") ??
                steuer.FirstOrDefault();
            if (haupt is not null)
            {
                // Der Sonderfall der Position gilt auch für die Steuerzeile der Rechnung mit gleicher Art und gleichem Satz.
                if (sonder is not null) _ereignisse[(haupt.Typ, haupt.Satz)] = sonder;

                // When several lines share type and rate, the last line's event is the one left in
                // _ereignisse for the invoice rows. The position's category uses only the line
                // event, not the invoice-level one.
                p.SteuerKategorie = Kategorie(haupt.Typ, haupt.Satz, sonder).Kategorie;
                p.SteuerSatz = haupt.Satz;
            }
            // Taxes other than the main one are shown as features with rate, base and amount as
            // built by SteuerText.
            foreach (SteuerAngabe t in steuer.Where(t => t != haupt))
                p.Zusatzangaben.Add(new Merkmal(FacturaeCodes.SteuerartName(t.Typ), SteuerText(t)));
            // Surcharges are listed for every tax with a surcharge rate above zero, the main tax
            // included.
            foreach (SteuerAngabe t in steuer.Where(t => t.Zuschlag is > 0))
                p.Zusatzangaben.Add(new Merkmal("Ausgleichszuschlag (Recargo de equivalencia)",
                    Format.Prozent(t.Zuschlag!.Value) + " = " + B(t.ZuschlagBetrag ?? 0)));
            // Withheld taxes of the line appear only as features; the invoice totals take
            // withholdings from the invoice level.
            foreach (SteuerAngabe t in einbehalt)
                p.Zusatzangaben.Add(new Merkmal("Einbehalt " + FacturaeCodes.SteuerartName(t.Typ), SteuerText(t)));

            // Bestellung, Vorgänge, Verträge, Aktenzeichen und Lieferscheine.
            BezugLesen(e, p, bezuege, "PurchaseOrderReference", null);
            // The order reference is read without a date; the other kinds carry their date when
            // one is given.
            BezugLesen(e, p, bezuege, "ReceiverTransactionReference", "ReceiverTransactionDate");
            BezugLesen(e, p, bezuege, "ReceiverContractReference", "ReceiverContractDate");
            BezugLesen(e, p, bezuege, "IssuerContractReference", "IssuerContractDate");
            BezugLesen(e, p, bezuege, "IssuerTransactionReference", "IssuerTransactionDate");
            BezugLesen(e, p, bezuege, "FileReference", "FileDate");

            // Each delivery note becomes "number vom date", or just the part that is present;
            // notes with neither are dropped and the rest are joined with commas into one
            // DeliveryNotes reference.
            List<string> lieferscheine = [.. _z.Elemente(e, "DeliveryNotesReferences/DeliveryNote")
                .Select(n => Verbinde(" vom ", _z.Text(n, "DeliveryNoteNumber"), Datum(n, "DeliveryNoteDate") is { } d ? Format.Datum(d) : null))
                .OfType<string>()];
            // References are recorded only when the caller passes a list.
            if (lieferscheine.Count > 0) bezuege?.Add((p, new Bezug("DeliveryNotes", string.Join(", ", lieferscheine))));

            if (Datum(e, "TransactionDate") is { } datum) p.Zusatzangaben.Add(new Merkmal("Datum des Geschäftsvorfalls", Format.Datum(datum)));

            return p;
        }

        /// <summary>
        /// The rate is omitted when missing and the base when zero, so a bare amount gives " =
        /// &lt;amount&gt;".
        /// </summary>
        private string SteuerText(SteuerAngabe t)
            => (t.Satz is { } s ? Format.Prozent(s) : "")
               + (t.Basis != 0 ? " auf " + B(t.Basis) : "")
               + " = " + B(t.Betrag);

        /// <summary>
        /// Adds one reference of the given kind, appending " vom &lt;date&gt;" when a date is
        /// found; a missing value records nothing.
        /// </summary>
        private void BezugLesen(XElement e, Position p, List<(Position, Bezug)>? bezuege, string name, string? datumName)
        {
            string? wert = _z.Text(e, name);
            if (wert is null) { if (datumName is not null) Datum(e, datumName); return; }
            DateOnly? datum = datumName is null ? null : Datum(e, datumName);
            bezuege?.Add((p, new Bezug(name, datum is null ? wert : wert + " vom " + Format.Datum(datum.Value))));
        }

        // ---------------------------------------------------------------- Zahlung

        private void Zahlung(XElement inv) => Zahlungsdetails(_z.Element(inv, "PaymentDetails"));

        /// <summary>
        /// PaymentDetails mit je einem Installment je Rate (Fälligkeit, Betrag, Art, Konto).
        /// Die früheste Fälligkeit gilt als Fälligkeit der Rechnung.
        /// </summary>
        private void Zahlungsdetails(XElement? pd)
        {
            // Without installments nothing changes, which also leaves the payment data of the
            // invoice intact when the factoring section has no plan.
            List<XElement> plan = _z.Elemente(pd, "Installment").ToList();
            if (plan.Count == 0) return;

            List<string> plaene = [];
            List<string> zusatz = [];
            DateOnly? frueheste = null;
            int n = 0;
            HashSet<string> arten = [];
            string? zweck = null;
            foreach (XElement rate in plan)
            {
                n++;
                DateOnly? faellig = Datum(rate, "InstallmentDueDate");
                // The earliest due date wins whatever the installment order; installments without
                // a date are skipped for this.
                if (faellig is { } f && (frueheste is null || f < frueheste)) frueheste = f;
                decimal? betrag = _z.Dezimal(rate, "InstallmentAmount");
                string? code = _z.Text(rate, "PaymentMeans");
                (string grupp, string text) = FacturaeCodes.Zahlungsart(code);
                // Payment means come from the first installment only, and only if it names one.
                if (n == 1 && code is not null) { _re.Zahlung.ArtCode = grupp; _re.Zahlung.ArtText = text; }
                if (code is not null) arten.Add(text);
                // The first reconciliation reference of this plan is kept. Later installments do
                // not overwrite it.
                zweck ??= _z.Text(rate, "PaymentReconciliationReference");

                // Example line: "2. fällig am <date>: <amount> (<means>)"; without a date it reads
                // "ohne Fälligkeit".
                string zeile = $"{n}. {(faellig is null ? "ohne Fälligkeit" : "fällig am " + Format.Datum(faellig.Value))}";
                if (betrag is not null) zeile += ": " + B(betrag.Value);
                if (text.Length > 0) zeile += " (" + text + ")";
                plaene.Add(zeile);

                // Konto für die Gutschrift (AccountToBeCredited) und Konto für die Lastschrift (AccountToBeDebited).
                Konto(rate, "AccountToBeCredited", zusatz, false);
                Konto(rate, "AccountToBeDebited", zusatz, true);

                if (_z.Text(rate, "DebitReconciliationReference") is { } ref_) zusatz.Add("Lastschriftreferenz: " + ref_);
                if (_z.Text(rate, "CollectionAdditionalInformation") is { } info) zusatz.Add(info);
                _z.Markiere(_z.Element(rate, "RegulatoryReportingData"), true);
            }
            // Set on every run with installments, so it becomes null when none of them had a date.
            _re.Faelligkeit = frueheste;
            // A plan without any reference keeps the one read before (the invoice's own).
            _re.Zahlung.Verwendungszweck = zweck ?? _re.Zahlung.Verwendungszweck;

            List<string> zeilen = new();
            // The numbered installment list appears only for two or more installments;
            // deduplicated bank and reference lines follow, and an empty result leaves Bedingungen
            // null.
            if (plan.Count > 1) { zeilen.Add($"Zahlung in {plan.Count} Raten:"); zeilen.AddRange(plaene); }
            zeilen.AddRange(zusatz.Distinct());
            _re.Zahlung.Bedingungen = zeilen.Count == 0 ? null : string.Join("\n", zeilen);
        }

        private void Konto(XElement rate, string name, List<string> zusatz, bool lastschrift)
        {
            // A missing account element adds nothing.
            XElement? k = _z.Element(rate, name);
            if (k is null) return;
            string? iban = _z.Text(k, "IBAN");
            string? konto = _z.Text(k, "AccountNumber");
            string? bic = _z.Text(k, "BIC");
            string? bank = _z.Text(k, "BankCode");
            string? filiale = _z.Text(k, "BranchCode");
            Anschrift? ad = Anschrift(_z.Element(k, "BranchInSpainAddress")) ?? Anschrift(_z.Element(k, "OverseasBranchAddress"));

            string? kontoWert = iban ?? konto;
            // IBAN is preferred over the account number. A debit account is kept only if none was
            // set yet, while a credit account is added unless one with the same value is already
            // listed, so an account repeated over several installments appears once.
            if (lastschrift)
            {
                _re.Zahlung.Lastschriftkonto ??= kontoWert;
            }
            else if (kontoWert is not null && !_re.Zahlung.Konten.Any(x => x.Iban == kontoWert))
                _re.Zahlung.Konten.Add(new Bankkonto(kontoWert, null, bic));

            string? bankText = Verbinde(", ", bank is null ? null : "Bankcode " + bank, filiale is null ? null : "Filiale " + filiale,
                ad is null ? null : Verbinde(", ", ad.Zeile1, Verbinde(" ", ad.Plz, ad.Ort)));
            // Bank code, branch and branch address form one line, labelled for the debited or the
            // credited bank.
            if (bankText is not null) zusatz.Add((lastschrift ? "Belastete Bank: " : "Bank: ") + bankText);
        }

        // ---------------------------------------------------------------- Zusatzangaben

        private void Zusatzdaten(XElement? a)
        {
            if (a is null) return;
            // z numbers the attachments from 1 in document order.
            int z = 0;

            // Each free text becomes a hint.
            foreach (string info in _z.Texte(a, "InvoiceAdditionalInformation")) Hinweis(info, "ACB");

            // Bezugsrechnung: nur führen, wenn sie nicht schon als Vorgängerrechnung vorliegt.
            string? bezug = _z.Text(a, "RelatedInvoice");
            // The related invoice is added as a reference without date unless the correction data
            // already listed the same number.
            if (bezug is not null && _re.Vorgaengerrechnungen.All(v => v.Nummer != bezug))
                _re.Vorgaengerrechnungen.Add(new Referenz(bezug));

            foreach (XElement anhang in _z.Elemente(a, "RelatedDocuments/Attachment"))
                Anlage(anhang, ++z);

            // FACe B2B: Empfangsstellen und Hauptauftragnehmer aus den Erweiterungen.
            foreach (XElement ext in _z.Elemente(a, "Extensions"))
            {
                // Each extension is searched for receiving centres and then marked as handled.
                FaceB2B(ext);
                _z.Markiere(ext, true);
            }
        }

        private void FaceB2B(XElement ext)
        {
            List<string> zeilen = [];
            // Centres are found at any depth by local name, so the extension's namespace does not
            // matter.
            foreach (XElement c in ext.Descendants().Where(d => d.Name.LocalName == "receiverAdministrativeCentre"))
            {
                string? code = c.Elements().FirstOrDefault(x => x.Name.LocalName == "code")?.Value.Trim();
                string? name = c.Elements().FirstOrDefault(x => x.Name.LocalName == "name")?.Value.Trim();
                // A centre whose parent is mainSubcontractorCentres is a main contractor; any
                // other is a receiving centre.
                string art = c.Parent?.Name.LocalName == "mainSubcontractorCentres" ? "Hauptauftragnehmer" : "Empfangsstelle";
                // Code and name are joined with a dash; a centre with neither is skipped.
                string? zeile = Verbinde(" – ", string.IsNullOrEmpty(code) ? null : code,
                                               string.IsNullOrEmpty(name) ? null : name);
                if (zeile is not null) zeilen.Add($"{art} (FACe B2B): {zeile}");
            }
            if (zeilen.Count > 0) Hinweis(string.Join("\n", zeilen), "Facturae");
        }

        /// <summary>
        /// AttachmentData ist base64; mit AttachmentCompressionAlgorithm ZIP ist der Inhalt noch zu
        /// entpacken, dann entsteht ein Anhang je Datei im Archiv.
        /// </summary>
        private void Anlage(XElement a, int n)
        {
            string? mime = _z.Text(a, "AttachmentFormat");
            string? dateiname = _z.Text(a, "AttachmentDescription");
            string? kompr = _z.Text(a, "AttachmentCompressionAlgorithm");
            string? kodierung = _z.Text(a, "AttachmentEncoding");
            XElement? daten = _z.Element(a, "AttachmentData");
            _z.Markiere(daten, true);

            byte[] roh = [];
            // Whitespace such as line breaks inside the base64 text is removed before decoding.
            string rohText = daten is null ? "" : new string(daten.Value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (rohText.Length > 0)
            {
                try
                {
                    roh = Convert.FromBase64String(rohText);
                }
                catch (FormatException)
                {
                    // On invalid base64 a message is recorded and roh stays empty; an attachment
                    // without content is still added below.
                    _z.Meldungen.Add($"Anlage {n} enthält ungültige Base64-Daten" + (kodierung is null ? "." : " (Kodierung " + kodierung + ")."));
                }
            }

            // Example: format "PDF" or ".pdf" gives the extension ".pdf"; no format gives no
            // extension.
            string endung = mime is null ? "" : "." + mime.TrimStart('.').ToLowerInvariant();

            // Only non-empty ZIP data is unpacked; each extracted entry becomes its own attachment
            // named after the entry, with its type taken from the entry's extension and the
            // description shared.
            if (kompr is not null && kompr.Equals("ZIP", StringComparison.OrdinalIgnoreCase) && roh.Length > 0)
            {
                foreach ((string name, byte[] bytes) in Entpacken(roh))
                {
                    string e = Path.GetExtension(name);
                    _re.Anhaenge.Add(new Anhang(name, FacturaeCodes.MimeTyp(e), dateiname, bytes, null));
                }
                return;
            }

            // Other data becomes one attachment named "Anlage <n>" plus the extension.
            _re.Anhaenge.Add(new Anhang($"Anlage {n}{endung}", FacturaeCodes.MimeTyp(mime), dateiname, roh, null));
        }

        private List<(string Name, byte[] Daten)> Entpacken(byte[] zip)
        {
            List<(string, byte[])> liste = [];
            try
            {
                using ZipArchive archiv = new(new MemoryStream(zip), ZipArchiveMode.Read);
                long gesamt = 0;
                // Directory entries, whose Name is empty, are skipped, and at most 20 entries are
                // considered.
                foreach (ZipArchiveEntry e in archiv.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).Take(20))
                {
                    gesamt += e.Length;
                    // The limit applies to each entry's uncompressed length alone and to the
                    // running sum; on the first breach extraction stops, keeping the entries
                    // already copied.
                    if (e.Length > MaxEntpackt || gesamt > MaxEntpackt)
                    {
                        _z.Meldungen.Add($"Die gepackte Anlage „{e.Name}“ ist zu groß und wurde nicht entpackt.");
                        break;
                    }
                    using Stream quelle = e.Open();
                    using MemoryStream speicher = new();
                    quelle.CopyTo(speicher);
                    liste.Add((e.Name, speicher.ToArray()));
                }
            }
            catch (InvalidDataException)
            {
                // A corrupt archive records a message instead of throwing.
                _z.Meldungen.Add("Eine als ZIP gekennzeichnete Anlage ist kein gültiges ZIP-Archiv.");
            }
            // If nothing could be extracted, the packed data itself is returned as "Anlage.zip".
            if (liste.Count == 0) liste.Add(("Anlage.zip", zip));
            return liste;
        }

        // ---------------------------------------------------------------- Abtretung (Factoring)

        /// <summary>
        /// FactoringAssignmentData: die Forderung ist abgetreten; der Zessionar wird Zahlungsempfänger,
        /// seine Zahlungsangaben ersetzen die Bankverbindung der Rechnung.
        /// </summary>
        private void Abtretung(XElement? f)
        {
            if (f is null) return;
            // The assignee becomes the payee; without an Assignee element the payee stays as it
            // was.
            if (_z.Element(f, "Assignee") is { } zessionar) _re.Zahlungsempfaenger = Partei(zessionar, null);

            string? text = _z.Text(f, "FactoringAssignmentClauses");
            // The hint names the assignee only when its name is known.
            Hinweis("Die Forderung wurde abgetreten"
                    + (_re.Zahlungsempfaenger?.Name is { } name ? " an " + name : "") + ". Zahlungen mit schuldbefreiender Wirkung nur an den Zessionar."
                    + (text is null ? "" : "\n" + text), "Abtretung");

            // Nennt die Abtretung kein eigenes Konto, bleiben die bisherigen Konten erhalten.
            List<Bankkonto> mitBezahlung = _re.Zahlung.Konten.ToList();
            // The invoice's accounts are set aside and cleared so that Zahlungsdetails collects
            // only the factoring accounts; if it adds none, the saved list comes back. A factoring
            // plan with installments also sets due date and terms again.
            _re.Zahlung.Konten.Clear();
            Zahlungsdetails(_z.Element(f, "PaymentDetails"));
            if (_re.Zahlung.Konten.Count == 0) _re.Zahlung.Konten.AddRange(mitBezahlung);

            _z.Text(f, "FactoringAssignmentDocument/DocumentNumber");
            _z.Markiere(_z.Element(f, "FactoringAssignmentDocument"), true);
            _z.Markiere(_z.Element(f, "AssigneeCentres"), true);
        }

        private DateOnly? Datum(XElement? basis, string pfad)
        {
            // A missing value gives null without a hint.
            string? text = _z.Text(basis, pfad);
            if (text is null) return null;
            // Facturae gibt Datum als YYYY-MM-DD an.
            if (DateOnly.TryParseExact(text.Length >= 10 ? text[..10] : text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out DateOnly d))
                return d;
            // Only the first ten characters are parsed, so a value with a time or zone suffix
            // still yields its date; anything else is reported as a reader hint and gives null.
            _re.LeserHinweise.Add("Datum im unbekannten Format: " + text);
            return null;
        }

        private static string? Verbinde(string trenner, params string?[] teile)
        {
            // Null, empty and whitespace-only parts are dropped; with none left the result is null
            // rather than an empty string, which lets callers chain it with ??.
            List<string> gefuellt = teile.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToList();
            return gefuellt.Count == 0 ? null : string.Join(trenner, gefuellt);
        }
    }
}
