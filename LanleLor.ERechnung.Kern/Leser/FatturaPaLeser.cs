/*
 * Turns a FatturaPA XML document, in the ordinary or the simplified variant, into one Rechnung per
 * FatturaElettronicaBody. LiesAlle rebuilds the header and each body as namespace-free copies
 * under a bare root. It reads the header once into a template invoice and then reads every body
 * into its own invoice, seeded with copies of the header parties. Per-pass state lives in a
 * Zustand instance that owns the XmlZugriff and the target Rechnung. For ordinary invoices the
 * body steps run in a fixed order, because totals, payment and retention depend on the tax
 * summary, the positions and the document-level discounts read before them.
 */
using System.Globalization;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Laden;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Liest Rechnungen im FatturaPA-Format (der italienischen elektronischen Rechnung): die ordentliche Fassung
/// und die vereinfachte Fassung „FatturaElettronicaSemplificata“.
/// </summary>
/// <remarks>
/// Vorgänge, die sich mit den Steuerzeilen allein nicht ausdrücken lassen, werden als Hinweise ausgegeben:
/// Quellensteuer (Ritenuta d'acconto), Split Payment, aufgeschobene Fälligkeit (Esigibilità differita),
/// Nebenkosten, Rundungen, Stempelsteuer und Rabatte oder Aufschläge auf den Gesamtbetrag.
/// </remarks>
public static class FatturaPaLeser
{
    /// <summary>
    /// Upper bound on FatturaElettronicaBody elements per file. It is checked before any body is
    /// read, so an oversized file yields no partial result.
    /// </summary>
    private const int MaxRechnungen = 500;

    /// <remarks>
    /// Die Elemente werden ohne Namensraum in ein eigenes Dokument übertragen, daher braucht
    /// <see cref="XmlZugriff"/> keine Präfix-Tabelle.
    /// </remarks>
    private static readonly Dictionary<string, string> KeinePraefixe = [];

    /// <summary>
    /// Liest jede Rechnung einer FatturaPA-Datei, also jedes <c>FatturaElettronicaBody</c>. Mehr als
    /// <c>MaxRechnungen</c> Rechnungen werden nicht verarbeitet.
    /// </summary>
    /// <remarks>
    /// Die <c>FatturaElettronicaHeader</c>-Angaben (Verkäufer, Käufer, Steuervertreter, Empfängerkennung,
    /// Spezifikation) bekommt jede gelesene Rechnung zugeteilt.
    /// </remarks>
    public static IReadOnlyList<Rechnung> LiesAlle(XDocument dok)
    {
        ArgumentNullException.ThrowIfNull(dok);
        XElement wurzel = dok.Root ?? throw new ArgumentException("Dokument ohne Wurzel", nameof(dok));
        // The variant comes only from the root's local name, so a namespace prefix on the root
        // does not affect the choice.
        bool vereinfacht = wurzel.Name.LocalName == "FatturaElettronicaSemplificata";
        // Only the first header element counts; any further ones are ignored.
        XElement? kopf = wurzel.Elements().FirstOrDefault(e => e.Name.LocalName == "FatturaElettronicaHeader");
        // Bodies are taken in document order, and the returned list keeps that order.
        List<XElement> rechnungen = [.. wurzel.Elements().Where(e => e.Name.LocalName == "FatturaElettronicaBody")];
        // Exactly 500 bodies still pass; 501 raise LadeFehler.
        if (rechnungen.Count > MaxRechnungen)
            throw new LadeFehler($"Die Datei enthält mehr als {MaxRechnungen} Rechnungen und wird nicht verarbeitet.");

        // Was nur der Header kennt, bekommt jede Rechnung mit.
        Rechnung kopfTeil = new();
        // These stay empty when the header pass is skipped, so the merges below then add nothing.
        List<string> kopfMeldungen = [];
        List<string> kopfNichtGelesen = [];
        // The header pass runs whenever there is at least one body, even without a header, so
        // every invoice still gets a Spezifikation and default parties. With neither a header nor
        // bodies the method returns an empty list.
        if (kopf is not null || rechnungen.Count > 0)
        {
            // Der Header wird in einem eigenen Dokument eingelesen.
            XmlZugriff kopfZugriff = new(new XDocument(Huelle(wurzel, kopf is null ? null : Lokal(kopf))), KeinePraefixe);
            // The header result lands in kopfTeil, a template Rechnung that is never returned
            // itself. Only the fields copied below reach the real invoices.
            new Zustand(kopfZugriff, kopfTeil, vereinfacht).KopfTeil();
            // Messages and unread paths of the header accessor are captured once and then merged
            // into every invoice of the batch.
            kopfMeldungen = kopfZugriff.Meldungen;
            kopfNichtGelesen = kopfZugriff.NichtGelesen();
        }
        List<Rechnung> ergebnis = [];
        foreach (XElement body in rechnungen)
        {
            // Each body gets a fresh accessor over its own wrapper, so unread paths and messages
            // are tracked per invoice.
            XmlZugriff z = new(new XDocument(Huelle(wurzel, Lokal(body))), KeinePraefixe);
            // Parties are cloned so that later edits to one invoice's buyer or seller do not leak
            // into the other invoices of the same file.
            Rechnung r = new()
            {
                Verkaeufer = Klon(kopfTeil.Verkaeufer),
                Kaeufer = Klon(kopfTeil.Kaeufer),
                Steuervertreter = kopfTeil.Steuervertreter is null ? null : Klon(kopfTeil.Steuervertreter),
                Kaeuferreferenz = kopfTeil.Kaeuferreferenz,
                // Die Format-Version steht im Header.
                Spezifikation = kopfTeil.Spezifikation,
            };
            // Header hints come first, so they appear before anything the body adds.
            r.Hinweise.AddRange(kopfTeil.Hinweise);
            r.LeserHinweise.AddRange(kopfTeil.LeserHinweise);
            new Zustand(z, r, vereinfacht).KoerperTeil();
            // Unread paths from body and header are merged, duplicates removed by Union, and
            // sorted ordinally for a stable output.
            r.NichtAusgewertet = [.. z.NichtGelesen().Union(kopfNichtGelesen).Order(StringComparer.Ordinal)];
            // Reader notes end up in this order: header date problems (copied above), body date
            // problems, header accessor messages, then body accessor messages.
            r.LeserHinweise.AddRange(kopfMeldungen);
            r.LeserHinweise.AddRange(z.Meldungen);
            ergebnis.Add(r);
        }
        return ergebnis;
    }

    /// <summary>
    /// Baut eine Wurzel ohne Namensraum mit den Attributen der Ausgangswurzel und hängt den einzulesenden
    /// Teil, einen <c>FatturaElettronicaHeader</c> oder einen <c>FatturaElettronicaBody</c>, als einziges Kind an.
    /// </summary>
    private static XElement Huelle(XElement wurzel, XElement? inhalt)
    {
        // The wrapper takes only the root's local name, so the accessor can address children by
        // plain names without a namespace table.
        XElement huelle = new(wurzel.Name.LocalName);
        // Only attributes without a namespace are copied, such as versione, which Spezifikation
        // later reads from this wrapper root.
        foreach (XAttribute a in wurzel.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
            huelle.SetAttributeValue(a.Name, a.Value);
        if (inhalt is not null)
            huelle.Add(inhalt);
        return huelle;
    }

    /// <summary>
    /// Kopiert eine Partei, damit jede Rechnung eines Stapels eigene Angaben hat.
    /// </summary>
    private static Partei Klon(Partei p) => new()
    {
        Name = p.Name,
        Handelsname = p.Handelsname,
        Kennungen = [.. p.Kennungen],
        UStIdNr = p.UStIdNr,
        Steuernummer = p.Steuernummer,
        Registernummer = p.Registernummer,
        Rechtsform = p.Rechtsform,
        Anschrift = p.Anschrift is null ? null : new Anschrift
        {
            Zeile1 = p.Anschrift.Zeile1,
            Zeile2 = p.Anschrift.Zeile2,
            Zeile3 = p.Anschrift.Zeile3,
            Plz = p.Anschrift.Plz,
            Ort = p.Anschrift.Ort,
            Region = p.Anschrift.Region,
            Land = p.Anschrift.Land,
        },
        Kontakt = p.Kontakt is null ? null : new Kontakt
        {
            Name = p.Kontakt.Name,
            Telefon = p.Kontakt.Telefon,
            Email = p.Kontakt.Email,
        },
        ElektronischeAdresse = p.ElektronischeAdresse,
        ElektronischeAdresseSchema = p.ElektronischeAdresseSchema,
    };

    /// <summary>
    /// Klonen unter dem lokalen Namen des Elements.
    /// </summary>
    private static XElement Lokal(XElement e)
    {
        // Recursive copy that drops every namespace: element names become local names, and
        // namespace declarations and namespaced attributes are left out.
        XElement huelle = new(e.Name.LocalName);
        foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
            huelle.SetAttributeValue(a.Name, a.Value);
        foreach (XNode k in e.Nodes())
            switch (k)
            {
                // Child elements are copied through the same method, so the whole subtree loses
                // its namespaces.
                case XElement kind: huelle.Add(Lokal(kind)); break;
                // CDATA sections are XText too, so they come over as plain text. Comments and
                // processing instructions match no case and are dropped.
                case XText t: huelle.Add(new XText(t)); break;
            }
        return huelle;
    }

    /// <summary>Eine Zusammenfassungszeile, ein <c>DatiRiepilogo</c>.</summary>
    private sealed record Riepilogo(
        decimal? Satz,
        string? Natura,
        decimal Basis,
        decimal Steuer,
        string? Esigibilitaet,
        string? Norm,
        decimal? Spese,
        decimal? Rundung);

    /// <summary>
    /// Eine Zahlungsrate, ein <c>DettaglioPagamento</c>.
    /// </summary>
    private sealed record Rate(decimal? Betrag, DateOnly? Faellig, string? Modalitaet);

    /// <summary>
    /// Lesezustand für einen Header oder eine einzelne Rechnung.
    /// </summary>
    private sealed class Zustand
    {
        /// <summary>
        /// Absolute tolerance of one cent, used in every comparison of totals, rate amounts and
        /// retention combinations below.
        /// </summary>
        private const decimal Toleranz = 0.01m;

        private XmlZugriff z;
        private Rechnung r;
        private bool vereinfacht;
        /// <summary>
        /// Tax summary lines of the current body. Riepiloghi fills them; positions, pension fund
        /// items, totals and payment read them afterwards.
        /// </summary>
        private readonly List<Riepilogo> _riepiloghi;
        /// <summary>
        /// Sum of all ImportoRitenuta values, filled by Ritenuta and passed on to Zahlung.
        /// </summary>
        private decimal _ritenuta;
        /// <summary>
        /// Net effect of the document-level ScontoMaggiorazione entries: positive for a discount,
        /// negative for a surcharge.
        /// </summary>
        private decimal _gesamtRabatt;
        /// <summary>
        /// Set by Summen when ImportoTotaleDocumento is missing or already reflects the
        /// document-level discount. Zahlung then subtracts that discount from the total.
        /// </summary>
        private bool _gesamtRabattEnthalten;

        /// <summary>
        /// One instance per pass, either for the header or for a single body; the fields are not
        /// meant to be reused across passes.
        /// </summary>
        public Zustand(XmlZugriff z, Rechnung r, bool vereinfacht)
        {
            this.z = z;
            this.r = r;
            this.vereinfacht = vereinfacht;
            _riepiloghi = [];
        }

        /// <summary>
        /// The wrapper root holds the header as its only child, and Spezifikation reads the
        /// versione attribute from that root.
        /// </summary>
        public void KopfTeil()
        {
            XElement w = z.Wurzel;
            XElement kopf = z.Element(w, "FatturaElettronicaHeader");
            Kopf(kopf);
            Spezifikation(w, kopf);
        }

        /// <summary>
        /// The variant flag set by LiesAlle picks the simplified or the ordinary body reader.
        /// </summary>
        public void KoerperTeil()
        {
            XElement body = z.Element(z.Wurzel, "FatturaElettronicaBody");
            if (vereinfacht) { Vereinfacht(body); return; }
            Ordentlich(body);
        }

        /// <summary>
        /// Die Format-Version aus dem Attribut <c>versione</c> oder aus <c>FormatoTrasmissione</c>,
        /// z. B. <c>FPR12</c> als „FatturaPA 1.2“.
        /// </summary>
        private void Spezifikation(XElement w, XElement kopf)
        {
            // The root attribute wins; FormatoTrasmissione is only the fallback.
            string? wert = z.Text(w, "@versione") ?? z.Text(kopf, "DatiTrasmissione/FormatoTrasmissione");
            // For the simplified variant the raw value is shown in parentheses without further
            // parsing.
            if (vereinfacht) { r.Spezifikation = wert is null ? "FatturaPA vereinfacht" : "FatturaPA vereinfacht (" + wert + ")"; return; }
            string? gross = wert?.ToUpperInvariant();
            // Worked case: FPR12 has five characters, starts with FP, and positions 3 and 4 are
            // digits, giving "FatturaPA 1.2". SDI10 gives "FatturaPA 1.0". A value starting with a
            // digit, such as 1.2, gives "FatturaPA 1.2". Anything else gives just "FatturaPA". A
            // null value fails every test through the null-conditional checks.
            string anzeige = gross?.Length == 5 && gross.StartsWith("FP", StringComparison.Ordinal) && char.IsDigit(gross[3]) && char.IsDigit(gross[4])
                ? $"FatturaPA {gross[3]}.{gross[4]}"
                : gross?.Length == 5 && gross.StartsWith("SDI", StringComparison.Ordinal) && char.IsDigit(gross[3]) && char.IsDigit(gross[4])
                    ? $"FatturaPA {gross[3]}.{gross[4]}"
                    : gross?.Length > 0 && char.IsDigit(gross[0]) ? "FatturaPA " + gross : "FatturaPA";
            // The raw value is appended only when the display text does not already end with it:
            // FPR12 becomes "FatturaPA 1.2 (FPR12)", while 1.2 stays "FatturaPA 1.2".
            r.Spezifikation = wert is not null && !anzeige.EndsWith(wert, StringComparison.OrdinalIgnoreCase)
                ? anzeige + " (" + wert + ")"
                : anzeige;
        }

        private void Kopf(XElement kopf)
        {
            // Partei returns an empty party for a missing element, so seller and buyer are never
            // null after this.
            r.Verkaeufer = Partei(z.Element(kopf, "CedentePrestatore"), verkaeufer: true);
            XElement? kaeufer = z.Element(kopf, "CessionarioCommittente");
            r.Kaeufer = Partei(kaeufer, verkaeufer: false);
            // Runs after the buyer is read because it takes the buyer element itself, where the
            // representative may sit.
            KaeuferVertreter(kaeufer);
            XElement? steuervertreter = z.Element(kopf, "RappresentanteFiscale");
            if (steuervertreter is not null)
                r.Steuervertreter = Partei(steuervertreter, verkaeufer: false);

            Vermittler(kopf);
            // Must run after r.Kaeufer is assigned: it writes the PEC address into that buyer
            // object, and a later Partei call would replace the object and lose the address.
            Uebertragung(z.Element(kopf, "DatiTrasmissione"));
        }

        /// <summary>
        /// Die Übermittlungsdaten. <c>IdTrasmittente</c>, <c>ContattiTrasmittente</c>, <c>ProgressivoInvio</c>
        /// und <c>FormatoTrasmissione</c> werden nur als gelesen vermerkt.
        /// </summary>
        private void Uebertragung(XElement? t)
        {
            if (t is null) return;
            z.Markiere(z.Element(t, "IdTrasmittente"), true);
            z.Markiere(z.Element(t, "ContattiTrasmittente"), true);
            // These two reads discard their results; nothing from them is stored on the invoice.
            z.Text(t, "ProgressivoInvio");
            z.Text(t, "FormatoTrasmissione");

            // Der Empfängercode gilt nur, wenn er weder der Leerwert noch ein reiner X-Platzhalter ist.
            string? ziel = z.Text(t, "CodiceDestinatario");
            // The code is kept only if it is present, is not seven zeros and is not made entirely
            // of X characters in either case.
            if (ziel is not null && ziel != "0000000" &&
                !ziel.All(c => c is 'X' or 'x'))
                r.Kaeuferreferenz = ziel;

            // Die PEC-Adresse des Empfängers wird zur elektronischen Adresse des Käufers.
            string? pec = z.Text(t, "PECDestinatario");
            if (pec is not null)
            {
                // The PEC address overrides any electronic address already on the buyer.
                r.Kaeufer.ElektronischeAdresse = pec;
                r.Kaeufer.ElektronischeAdresseSchema = "0202";
            }
        }

        /// <summary>
        /// Der <c>TerzoIntermediarioOSoggettoEmittente</c> und der <c>SoggettoEmittente</c> im Kopf.
        /// </summary>
        private void Vermittler(XElement kopf)
        {
            // The intermediary is parsed with the full party reader only to build the hint text;
            // it is not stored as a party.
            XElement? dritter = z.Element(kopf, "TerzoIntermediarioOSoggettoEmittente");
            if (dritter is not null)
            {
                Partei p = Partei(dritter, verkaeufer: false);
                // Name and VAT number, with the tax code as fallback, joined by a comma. The
                // sentence ends without a colon part when both are missing.
                string? wer = Verbinde(", ", p.Name, p.UStIdNr ?? p.Steuernummer);
                r.Hinweise.Add(new("Die Rechnung wurde über einen Dritten (Intermediär) erstellt und übermittelt" +
                    (wer is not null ? ": " + wer + "." : "."), "Intermediär"));
            }

            // Upper-casing makes the match case-insensitive. A missing element gives null, which
            // matches no case and adds no hint.
            switch (z.Text(kopf, "SoggettoEmittente")?.ToUpperInvariant())
            {
                case "CC":
                    r.Hinweise.Add(new("Die Rechnung wurde vom Leistungsempfänger (Auftraggeber) ausgestellt.", "Rechnungsaussteller"));
                    break;
                case "TZ":
                    r.Hinweise.Add(new("Die Rechnung wurde von einem Dritten im Namen des Rechnungsstellers ausgestellt.", "Rechnungsaussteller"));
                    break;
                // Any other non-null code is passed through as the hint text unchanged, apart from
                // upper-casing.
                case { } sonst:
                    r.Hinweise.Add(new(sonst, "Rechnungsaussteller"));
                    break;
            }
        }

        /// <summary>
        /// Der <c>RappresentanteFiscale</c> des Auftraggebers, direkt unter <c>CessionarioCommittente</c>
        /// oder unter <c>CessionarioCommittente/AltriDatiIdentificativi</c>.
        /// </summary>
        private void KaeuferVertreter(XElement? kaeufer)
        {
            // The direct child is tried first and the nested one only if it is absent.
            XElement? v = z.Element(kaeufer, "RappresentanteFiscale")
                ?? z.Element(kaeufer, "AltriDatiIdentificativi/RappresentanteFiscale");
            if (v is null) return;
            Partei p = Partei(v, verkaeufer: false);
            // A representative without name and VAT number produces no hint.
            string? text = Verbinde(", ", p.Name, p.UStIdNr);
            if (text is not null)
                r.Hinweise.Add(new("Steuervertreter des Rechnungsempfängers: " + text, "Steuervertreter"));
        }

        /// <summary>
        /// Builds a Partei from either variant's layout. It also appends hints to the current
        /// invoice for a permanent establishment, so calling it for any party, including the
        /// carrier, can add hints.
        /// </summary>
        private Partei Partei(XElement? e, bool verkaeufer)
        {
            Partei p = new();
            if (e is null) return p;

            // Die Stammdaten liegen in der ordentlichen Fassung unter DatiAnagrafici, in der vereinfachten
            // unter IdentificativiFiscali bzw. AltriDatiIdentificativi.
            XElement stamm = z.Element(e, "DatiAnagrafici") ?? z.Element(e, "IdentificativiFiscali") ?? e;
            // The name block falls back from Anagrafica to AltriDatiIdentificativi and finally to
            // the stem element.
            XElement anagrafik = z.Element(stamm, "Anagrafica") ?? z.Element(e, "AltriDatiIdentificativi") ?? stamm;
            XElement? idiva = z.Element(stamm, "IdFiscaleIVA");
            string? iva = z.Text(idiva, "IdCodice");
            // The VAT number is country prefix plus code. Without IdPaese, string concatenation
            // with null yields the code alone.
            if (iva is not null)
                p.UStIdNr = z.Text(idiva, "IdPaese") + iva;
            p.Steuernummer = z.Text(stamm, "CodiceFiscale");
            string? denominazione = z.Text(anagrafik, "Denominazione");
            string? name = Verbinde(" ", z.Text(anagrafik, "Titolo"), z.Text(anagrafik, "Nome"), z.Text(anagrafik, "Cognome"));
            // A company name in Denominazione takes precedence over the joined title, first name
            // and surname.
            p.Name = denominazione ?? name;
            if (z.Text(anagrafik, "CodEORI") is { } eori)
                p.Kennungen.Add(new(eori, "EORI"));

            // Sede under AltriDatiIdentificativi is the fallback for the simplified layout.
            p.Anschrift = Anschrift(z.Element(e, "Sede") ?? z.Element(e, "AltriDatiIdentificativi/Sede"));
            Anschrift? stabil = Anschrift(z.Element(e, "StabileOrganizzazione") ?? z.Element(e, "AltriDatiIdentificativi/StabileOrganizzazione"));
            // An establishment address only becomes a hint; it is not stored on the party.
            if (stabil is not null && !stabil.IstLeer)
                r.Hinweise.Add(new(
                    (verkaeufer ? "Stabile Organisation des Rechnungsstellers" : "Stabile Organisation") + ": " + AdresseText(stabil),
                    "Stabile Organisation"));

            // IscrizioneREA: die Eintragung im Register (Repertorio Economico Amministrativo).
            if (z.Element(e, "IscrizioneREA") is { } rea)
            {
                string? amt = z.Text(rea, "Ufficio");
                string? nummer = z.Text(rea, "NumeroREA");
                // REA is always the first word; a missing office or number is skipped, so the
                // result is at least "REA".
                p.Registernummer = Verbinde(" ", "REA", amt, nummer);
            }

            // Contatti: Telefon, Fax und E-Mail.
            if (z.Element(e, "Contatti") is { } contatti)
            {
                // Telephone accepts both element spellings, and a fax number is appended with " ·
                // " and a "Fax " prefix.
                Kontakt kontakt = new()
                {
                    Telefon = Verbinde(" · ",
                        z.Text(contatti, "Telefon") ?? z.Text(contatti, "Telefono"),
                        z.Text(contatti, "Fax") is { } fax ? "Fax " + fax : null),
                    Email = z.Text(contatti, "Email"),
                };
                // A Contatti element that yields neither phone nor email leaves Kontakt null.
                p.Kontakt = kontakt.IstLeer ? null : kontakt;
            }

            // RiferimentoAmministrazione ist die Referenz der Verwaltung.
            if (z.Text(e, "RiferimentoAmministrazione") is { } referenz)
                p.Kennungen.Add(new(referenz, "Riferimento Amministrazione"));

            // Steuerregime, Gesellschaftsdaten und Berufsverzeichnis bilden zusammen die Rechtsform-Zeile.
            List<string?> register = [];
            // Regime, share capital, single or multiple member, liquidation and professional
            // register are collected in this order into one legal-form line.
            if (z.Text(stamm, "RegimeFiscale") is { } regime)
                register.Add("Steuerregime: " + FatturaPaCodes.MitCode(regime, FatturaPaCodes.Regime));
            // IscrizioneREA is read a second time here for the company data beside the registry
            // number above.
            if (z.Element(e, "IscrizioneREA") is { } gesellschaft)
            {
                if (z.Dezimal(gesellschaft, "CapitaleSociale") is decimal kapital)
                    register.Add("Stammkapital " + Format.Betrag(kapital, "EUR"));
                register.Add(z.Text(gesellschaft, "SocioUnico")?.ToUpperInvariant() switch
                {
                    "SU" => "Einpersonengesellschaft",
                    "SM" => "Mehrpersonengesellschaft",
                    _ => null,
                });
                // Only the code LS adds "in Liquidation"; any other value adds null, which the
                // join below filters out.
                register.Add(z.Text(gesellschaft, "StatoLiquidazione")?.ToUpperInvariant() == "LS"
                    ? "in Liquidation" : null);
            }

            // AlboProfessionale, das Berufsverzeichnis bei reglementierten Berufen.
            if (z.Text(stamm, "AlboProfessionale") is { } albo)
            {
                string? provinz = z.Text(stamm, "ProvinciaAlbo");
                string? nummer = z.Text(stamm, "NumeroIscrizioneAlbo");
                DateOnly? seit = Datum(z.Text(stamm, "DataIscrizioneAlbo"));
                // The register entry is always prefixed, even if only the register name is
                // present.
                register.Add("Berufsverzeichnis: " + Verbinde(", ",
                    albo, provinz, nummer is not null ? "Nr. " + nummer : null,
                    seit is { } s ? "seit " + Format.Datum(s) : null));
            }

            // Null and blank entries are dropped; an empty result becomes null rather than an
            // empty string.
            p.Rechtsform = string.Join("; ", register.Where(t => !string.IsNullOrWhiteSpace(t)));
            if (p.Rechtsform.Length == 0)
                p.Rechtsform = null;
            return p;
        }

        private Anschrift? Anschrift(XElement? e)
        {
            if (e is null) return null;
            Anschrift a = new()
            {
                Zeile1 = Verbinde(" ", z.Text(e, "Indirizzo"), z.Text(e, "NumeroCivico")),
                Plz = z.Text(e, "CAP"),
                Ort = z.Text(e, "Comune"),
                Region = z.Text(e, "Provincia"),
                Land = z.Text(e, "Nazione"),
            };
            return a.IstLeer ? null : a;
        }

        private static string AdresseText(Anschrift a) =>
            Verbinde(", ", a.Zeile1, Verbinde(" ", a.Plz, a.Ort, a.Region is null ? null : "(" + a.Region + ")"),
                a.Land is null ? null : Codes.Land(a.Land)) ?? "";

        private void Ordentlich(XElement body)
        {
            // Die Rechnungsdaten stehen in <DatiGenerali>, der Rest direkt im FatturaElettronicaBody.
            XElement? gen = z.Element(body, "DatiGenerali");
            XElement? dok = z.Element(gen, "DatiGeneraliDocumento");
            // Runs first because it sets r.Waehrung, which the amount texts of every later step
            // use.
            Dokument(dok);

            XElement? beni = z.Element(body, "DatiBeniServizi");
            // Die Zusammenfassung zuerst, weil die Positionen ihre Steuerfälligkeit daraus übernehmen.
            Riepiloghi(beni);
            Positionen(beni);
            // Must follow Positionen: order references assign Bestellposition to positions that
            // already exist, matched by their Id.
            Bezuege(gen);

            // Read before Summen and Zahlung; the returned total feeds the payment reconciliation.
            decimal ritenuta = Ritenuta(dok);
            // Pension fund surcharges go into r.ZuAbschlaege before Summen adds up all surcharges
            // and discounts.
            DokumentZuAbschlaege(dok);
            (decimal Betrag, bool VonUnsGesetzt)? bollo = Bollo(dok);
            // Stays null when the body has no lines, rather than 0.
            r.Summen.Positionen = r.Positionen.Count == 0 ? null : r.Positionen.Sum(p => p.Betrag);
            // Must precede Zahlung, which relies on the Brutto, Rundung and discount flags set
            // here.
            Summen(dok, bollo);
            // Payment runs after the totals and receives the withholding sum so it can explain
            // gaps between total and payable amount.
            Zahlung(body, ritenuta);
            Veicoli(body);
            Anhaenge(body);
        }

        private void Dokument(XElement? dok)
        {
            string? art = z.Text(dok, "TipoDocumento");
            // The type code is mapped even when TipoDocumento is missing; the hint is added only
            // when it is present.
            r.ArtCode = FatturaPaCodes.Rechnungsart(art);
            if (art is not null) r.Hinweise.Add(new(FatturaPaCodes.MitCode(art, FatturaPaCodes.TipoDocumento), "Dokumenttyp"));
            // Without Divisa the currency defaults to EUR.
            r.Waehrung = z.Text(dok, "Divisa") ?? "EUR";
            r.Datum = Datum(z.Text(dok, "Data"));
            r.Nummer = z.Text(dok, "Numero");
            // Jede Causale-Zeile wird zum Hinweis.
            foreach (string c in z.Texte(dok, "Causale"))
                r.Hinweise.Add(new(c, null));
            // Art73 kennzeichnet Dokumente nach Art. 73 DPR 633/72 mit abweichender Nummerierung.
            if (z.Text(dok, "Art73")?.ToUpperInvariant() == "SI")
                r.Hinweise.Add(new("Das Dokument wurde nach Art. 73 DPR 633/72 mit abweichender Nummerierung ausgestellt.", "Art. 73"));
        }

        /// <summary>
        /// <c>DatiRiepilogo</c> je Steuersatz bzw. Befreiungsgrund: Bemessungsgrundlage, Steuer, Steuerfälligkeit,
        /// Rechtsnorm, Nebenkosten und Rundung.
        /// </summary>
        private void Riepiloghi(XElement? beni)
        {
            // Each DatiRiepilogo becomes one tax breakdown entry and is also kept in _riepiloghi
            // for later lookups.
            foreach (XElement rp in z.Elemente(beni, "DatiRiepilogo"))
            {
                decimal? satz = z.Dezimal(rp, "AliquotaIVA");
                string? natura = z.Text(rp, "Natura");
                string? esigibilitaet = z.Text(rp, "EsigibilitaIVA")?.ToUpperInvariant();
                // Missing taxable amount or tax counts as 0, so a partial line still contributes
                // to the sums.
                Riepilogo zeile = new(satz, natura, z.Dezimal(rp, "ImponibileImporto") ?? 0, z.Dezimal(rp, "Imposta") ?? 0,
                    esigibilitaet, z.Text(rp, "RiferimentoNormativo"),
                    z.Dezimal(rp, "SpeseAccessorie"),
                    z.Dezimal(rp, "Arrotondamento"));
                _riepiloghi.Add(zeile);

                List<string?> teile =
                [
                    natura is not null ? FatturaPaCodes.MitCode(natura, FatturaPaCodes.Natura) : null,
                    esigibilitaet == "S" ? "Split Payment: Steuer zahlt der Auftraggeber" : null,
                ];
                // Example: an exemption code with a legal reference gives "<code text>:
                // <reference>". With split payment and no code the text is the split payment note;
                // with neither code nor norm the reason is null.
                string? befreiung = Verbinde(": ", Verbinde(", ", [.. teile]), zeile.Norm);
                r.Steuern.Add(new()
                {
                    Kategorie = Kategorie(satz, natura, esigibilitaet),
                    Satz = satz,
                    Basis = zeile.Basis,
                    Betrag = zeile.Steuer,
                    Befreiungsgrund = befreiung,
                });

                // Nebenkosten und Rundung der Zusammenfassung werden zu Zu- bzw. Abschlägen.
                if (zeile.Spese is { } spese and not 0)
                    r.ZuAbschlaege.Add(Zuschlag(spese, "Nebenkosten (Spese accessorie)", Kategorie(satz, natura, esigibilitaet), satz));
                // A negative rounding becomes a discount through Zuschlag, which uses the sign to
                // decide and stores the absolute amount: -0.02 becomes a 0.02 discount.
                if (zeile.Rundung is { } rundung and not 0)
                    r.ZuAbschlaege.Add(Zuschlag(rundung, "Rundung (Arrotondamento) in der Bemessungsgrundlage", Kategorie(satz, natura, esigibilitaet), satz));
            }

            // The split payment hint quotes the summed tax of all S lines, e.g. two lines with
            // 22.00 and 10.00 give 32.00.
            if (_riepiloghi.Any(x => x.Esigibilitaet == "S"))
            {
                decimal split = _riepiloghi.Where(x => x.Esigibilitaet == "S").Sum(x => x.Steuer);
                r.Hinweise.Add(new(
                    "Die Umsatzsteuer von " + Format.Betrag(split, r.Waehrung) + " zahlt der Auftraggeber nicht an den Rechnungssteller, sondern direkt an das Finanzamt (Art. 17-ter DPR 633/72).",
                    "Split Payment"));
            }

            // One hint regardless of how many lines have deferred liability.
            if (_riepiloghi.Any(x => x.Esigibilitaet == "D"))
                r.Hinweise.Add(new(
                    "Die Umsatzsteuer wird erst mit der Zahlung fällig (aufgeschobene Fälligkeit, Esigibilità differita).",
                    "Steuerfälligkeit"));
        }

        /// <summary>
        /// Ein Zu- oder Abschlag je nach Vorzeichen des Betrags.
        /// </summary>
        private static ZuAbschlag Zuschlag(decimal betrag, string grund, string kategorie, decimal? satz) =>
            new()
            {
                IstZuschlag = betrag >= 0,
                Betrag = Math.Abs(betrag),
                Grund = grund,
                SteuerKategorie = kategorie,
                SteuerSatz = satz,
            };

        /// <summary>
        /// Die Steuerkategorie: nach Natura, bei Split Payment „B“, bei Satz 0 „Z“, sonst „S“.
        /// </summary>
        private static string Kategorie(decimal? satz, string? natura, string? esigibilitaet)
        {
            // Natura decides first, so an exempt line with S liability still takes its category
            // from the code. A null rate falls through to S, since only an explicit 0 gives Z.
            if (natura is not null) return FatturaPaCodes.NaturaKategorie(natura);
            if (esigibilitaet == "S") return "B";
            return satz == 0 ? "Z" : "S";
        }

        /// <summary>
        /// <c>DettaglioLinee</c>: eine Position je Zeile mit Artikelcodes, Zu-/Abschlägen, Steuer und
        /// weiteren Verwaltungsangaben.
        /// </summary>
        private void Positionen(XElement? beni)
        {
            // Lines are read in document order, and the count so far supplies a fallback Id.
            foreach (XElement dl in z.Elemente(beni, "DettaglioLinee"))
            {
                // Missing quantity counts as 1 and missing unit price as 0, so Menge × Preis stays
                // defined.
                Position p = new()
                {
                    Id = z.Text(dl, "NumeroLinea") ?? (r.Positionen.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Bezeichnung = z.Text(dl, "Descrizione"),
                    Menge = z.Dezimal(dl, "Quantita") ?? 1,
                    Einheit = z.Text(dl, "UnitaMisura"),
                    ZeitraumVon = Datum(z.Text(dl, "DataInizioPeriodo")),
                    ZeitraumBis = Datum(z.Text(dl, "DataFinePeriodo")),
                    Preis = z.Dezimal(dl, "PrezzoUnitario") ?? 0,
                    Kontierung = z.Text(dl, "RiferimentoAmministrazione"),
                };

                // Ohne PrezzoTotale gilt Menge × Preis nach Zu-/Abschlägen.
                decimal? gesamt = z.Dezimal(dl, "PrezzoTotale");

                // Known codes get a readable label; any other value is shown in upper case as is.
                string? art = z.Text(dl, "TipoCessionePrestazione")?.ToUpperInvariant();
                if (art is not null)
                    p.Zusatzangaben.Add(new("Art der Lieferung/Leistung", art switch
                    {
                        "SC" => "Rabatt (SC)",
                        "PR" => "Prämie (PR)",
                        "AB" => "Nachlass (AB)",
                        "AC" => "Nebenkosten (AC)",
                        var sonst => sonst,
                    }));

                foreach (XElement ca in z.Elemente(dl, "CodiceArticolo"))
                {
                    var code = z.Text(ca, "CodiceTipo");
                    if (z.Text(ca, "CodiceValore") is not { } wert) continue;
                    // Only the first GTIN-type code becomes the standard identifier. A second one
                    // falls through to the seller article number or to the extra details.
                    if (code?.ToUpperInvariant() is "EAN" or "GTIN" or "EAN13" or "EAN-13" && p.Standardkennung is null)
                        p.Standardkennung = new(wert, "0160");
                    else if (p.ArtikelnrVerkaeufer is null)
                        p.ArtikelnrVerkaeufer = wert;
                    else
                        p.Zusatzangaben.Add(new(code is null ? "Artikelcode" : "Artikelcode " + code, wert));
                }

                // Base for line discounts, rounded to cents away from zero: 3 × 10.005 = 30.015
                // becomes 30.02.
                decimal grundpreis = Rund(p.Menge * p.Preis);
                foreach (XElement sm in z.Elemente(dl, "ScontoMaggiorazione"))
                {
                    // Each discount or surcharge works on the base left by the previous one: 100
                    // with 10 % off gives 90, then a fixed 5 per unit at quantity 3 gives 75.
                    p.ZuAbschlaege.Add(ScontoMaggiorazione(sm, ref grundpreis, p.Menge));
                }
                // A PrezzoTotale in the file wins over the computed amount, even when the two
                // differ.
                p.Betrag = gesamt ?? grundpreis;

                decimal? satz = z.Dezimal(dl, "AliquotaIVA");
                string? natura = z.Text(dl, "Natura");
                p.SteuerSatz = satz;
                // Die Steuerfälligkeit stammt aus der passenden Zusammenfassungszeile.
                string? esigibilitaet = _riepiloghi.FirstOrDefault(x => x.Satz == satz && x.Natura == natura)?.Esigibilitaet;
                // Liability comes from the first summary line with the same rate and Natura;
                // without a match it is null and the category follows rate and Natura alone.
                p.SteuerKategorie = Kategorie(satz, natura, esigibilitaet);
                if (natura is not null)
                    p.Zusatzangaben.Add(new("Natura", FatturaPaCodes.MitCode(natura, FatturaPaCodes.Natura)));
                // Only SI, in any case, marks the line as subject to withholding.
                if (z.Text(dl, "Ritenuta")?.ToUpperInvariant() == "SI")
                    p.Zusatzangaben.Add(new("Quellensteuer", "Betrag unterliegt der Ritenuta d'acconto"));

                foreach (XElement adg in z.Elemente(dl, "AltriDatiGestionali"))
                {
                    string typ = z.Text(adg, "TipoDato") ?? "Weitere Angabe";
                    DateOnly? datum = Datum(z.Text(adg, "RiferimentoData"));
                    // Text, number and date are joined by " · "; an entry with none of them is
                    // skipped, even when TipoDato is set.
                    string? wert = Verbinde(" · ", z.Text(adg, "RiferimentoTesto"), z.Text(adg, "RiferimentoNumero"),
                        (datum is { } d) ? Format.Datum(d) : null);
                    if (wert is not null) p.Zusatzangaben.Add(new(typ, wert));
                }

                r.Positionen.Add(p);
            }
        }

        /// <summary>
        /// Works both for lines, where menge scales fixed amounts, and for the document level,
        /// where menge keeps its default of 1. It moves the caller's running base as a side effect.
        /// </summary>
        private ZuAbschlag ScontoMaggiorazione(XElement s, ref decimal basis, decimal menge = 1)
        {
            // Only MG counts as a surcharge; any other or missing Tipo is treated as a discount.
            bool zuschlag = z.Text(s, "Tipo")?.ToUpperInvariant() == "MG";
            decimal? prozent = z.Dezimal(s, "Percentuale");
            decimal? fest = z.Dezimal(s, "Importo");
            // Ein fester Betrag gilt je Mengeneinheit, ein Prozentsatz auf die laufende Basis.
            decimal betrag = fest is { } f ? Rund(Math.Abs(f) * menge)
                : prozent is { } p ? Rund(basis * Math.Abs(p) / 100)
                : 0;
            ZuAbschlag a = new()
            {
                IstZuschlag = zuschlag,
                Betrag = betrag,
                Basis = basis,
                Prozent = prozent,
            };
            // The record keeps the base before this step, while the caller's variable moves on to
            // the base after it.
            basis += zuschlag ? betrag : -betrag;
            return a;
        }

        /// <summary>
        /// Die Referenzen aus <c>DatiGenerali</c>: Bestellung, Vertrag, Vereinbarung, Wareneingang, verknüpfte
        /// Rechnungen, Hauptrechnung, Lieferscheine, Baufortschritt und Transport. CUP- und CIG-Codes werden
        /// zu Projektnummer und Ausschreibung.
        /// </summary>
        private void Bezuege(XElement? gen)
        {
            // Order and contract numbers collect into lists that become comma-joined fields at the
            // end.
            List<string> bestellungen = [];
            List<string> vertraege = [];
            // The CUP, CIG and order codes are shared by all reference kinds so that each value is
            // recorded once per invoice.
            var gesammelt = (
                cups: new List<string>(),
                cigs: new List<string>(),
                codes: new List<string>());

            // Only purchase orders pass true, so only they can fill Bestellposition on the
            // positions.
            foreach (XElement d in z.Elemente(gen, "DatiOrdineAcquisto"))
                AuftragsVerweis(d, bestellungen, null, true, ref gesammelt);
            foreach (XElement d in z.Elemente(gen, "DatiContratto"))
                AuftragsVerweis(d, vertraege, null, false, ref gesammelt);
            // Agreements have no target list and are reported as hints named after the agreement.
            foreach (XElement d in z.Elemente(gen, "DatiConvenzione"))
                AuftragsVerweis(d, null, "Vereinbarung (Convenzione)", false, ref gesammelt);

            List<string> wareneingaenge = [];
            foreach (XElement d in z.Elemente(gen, "DatiRicezione"))
                AuftragsVerweis(d, wareneingaenge, null, false, ref gesammelt);

            // Verknüpfte Rechnungen werden zu Vorgängerrechnungen.
            foreach (XElement d in z.Elemente(gen, "DatiFattureCollegate"))
            {
                string? id = z.Text(d, "IdDocumento");
                DateOnly? datum = Datum(z.Text(d, "Data"));
                // Line references and item numbers of linked invoices are read without being
                // stored.
                z.Texte(d, "RiferimentoNumeroLinea");
                z.Text(d, "NumItem");
                // CUP and CIG codes of linked invoices join the same de-duplicated lists as the
                // other references.
                foreach (string sp in new[] { "CodiceCUP", "CodiceCIG" })
                {
                    string? nummer = z.Text(d, sp);
                    var ziel = sp == "CodiceCUP" ? gesammelt.cups : gesammelt.cigs;
                    if (nummer is not null && !ziel.Contains(nummer)) ziel.Add(nummer);
                }
                z.Text(d, "CodiceCommessaConvenzione");
                if (id is not null)
                    r.Vorgaengerrechnungen.Add(new(id, datum));
            }

            // The main invoice is added after the linked invoices, as a further predecessor.
            if (z.Element(gen, "FatturaPrincipale") is { } principale)
            {
                string? nummer = z.Text(principale, "NumeroFatturaPrincipale");
                if (nummer is not null)
                    r.Vorgaengerrechnungen.Add(new(nummer, Datum(z.Text(principale, "DataFatturaPrincipale"))));
            }

            // Several values are joined with ", ", and an empty list becomes null.
            r.Bestellnummer = bestellungen.Count == 0 ? null : string.Join(", ", bestellungen);
            r.Vertragsnummer = vertraege.Count == 0 ? null : string.Join(", ", vertraege);
            r.Wareneingang = wareneingaenge.Count == 0 ? null : string.Join(", ", wareneingaenge);
            r.Projektnummer = gesammelt.cups.Count == 0 ? null : string.Join(", ", gesammelt.cups);
            r.Ausschreibung = gesammelt.cigs.Count == 0 ? null : string.Join(", ", gesammelt.cigs);

            // DatiDDT, die Lieferscheine: Nummer und Datum je Lieferung.
            List<string> lieferavis = [];
            foreach (XElement d in z.Elemente(gen, "DatiDDT"))
            {
                z.Texte(d, "RiferimentoNumeroLinea");
                string? nummer = z.Text(d, "NumeroDDT");
                DateOnly? datum = Datum(z.Text(d, "DataDDT"));
                // A delivery note without a number is skipped even if it has a date.
                if (nummer is not null) lieferavis.Add(datum is null ? "DDT " + nummer : "DDT " + nummer + " vom " + Format.Datum(datum.Value));
            }
            r.Lieferavis = lieferavis.Count == 0 ? null : string.Join("; ", lieferavis);

            // DatiSAL, der Stand der Arbeiten.
            foreach (XElement sal in z.Elemente(gen, "DatiSAL"))
            {
                // Only the phase number is reported; each DatiSAL gives its own hint.
                if (z.Text(sal, "RiferimentoFase") is { } phase)
                    r.Hinweise.Add(new($"Phase {phase} (Stato avanzamento lavori)", "Baufortschritt"));
            }

            // Transport data is read last, after all reference fields are set.
            Transport(z.Element(gen, "DatiTrasporto"));
        }

        /// <summary>
        /// <c>DatiTrasporto</c>: die Transportangaben als Hinweis, Lieferanschrift und Lieferdatum als Lieferung.
        /// </summary>
        private void Transport(XElement? t)
        {
            // No DatiTrasporto means no transport hint and no delivery data.
            if (t is null) return;

            string? spediteur = null;
            if (z.Element(t, "DatiAnagraficiVettore") is { } fuehrer)
            {
                Partei p = Partei(fuehrer, verkaeufer: false);
                string? lizenz = z.Text(fuehrer, "NumeroLicenzaGuida");
                spediteur = Verbinde(", ", p.Name, p.UStIdNr ?? p.Steuernummer, lizenz is not null ? "Führerschein " + lizenz : null);
            }
            string? gewichtEinheit = z.Text(t, "UnitaMisuraPeso");
            string? stuecke = z.Text(t, "NumeroColli");
            DateOnly? abholt = Datum(z.Text(t, "DataOraRitiro"));
            DateOnly? beginnt = Datum(z.Text(t, "DataInizioTrasporto"));

            // Local helper for gross and net weight; it adds the shared weight unit when one is
            // given and yields null when the value is missing.
            string? Gewicht(string feld, string bezeichnung) =>
                z.Dezimal(t, feld) is decimal wert
                    ? bezeichnung + " " + Format.Menge(wert) + (gewichtEinheit is null ? "" : " " + gewichtEinheit)
                    : null;

            List<string?> teile = [];
            teile.AddRange([
                spediteur is not null ? "Spediteur " + spediteur : null,
                z.Text(t, "MezzoTrasporto") is { } m ? "Transportmittel " + m : null,
                z.Text(t, "CausaleTrasporto") is { } g ? "Transportgrund " + g : null,
                stuecke is not null ? stuecke + " Packstücke" : null,
                z.Text(t, "Descrizione") is { } b ? b : null,
                Gewicht("PesoLordo", "Bruttogewicht"),
                Gewicht("PesoNetto", "Nettogewicht"),
                abholt is not null ? "Abholung " + Format.Datum(abholt.Value) : null,
                beginnt is not null ? "Transportbeginn " + Format.Datum(beginnt.Value) : null,
                z.Text(t, "TipoResa") is { } h ? "Lieferbedingung " + h : null,
            ]);
            // Absent parts are skipped; when all are absent no transport hint is added.
            if (Verbinde(", ", teile.ToArray()) is { } angaben)
                r.Hinweise.Add(new(angaben, "Transport"));

            Anschrift? ort = Anschrift(z.Element(t, "IndirizzoResa"));
            DateOnly? am = Datum(z.Text(t, "DataOraConsegna"));
            // Delivery and delivery date are set only when an address or a delivery date exists,
            // so a missing element leaves earlier values untouched.
            if (ort is not null || am is not null)
            {
                r.Lieferung = new()
                {
                    Anschrift = ort,
                    Datum = am,
                };
                r.Lieferdatum = am;
            }
        }

        /// <summary>
        /// Each DatiRitenuta adds its amount to the field and produces its own hint; a missing
        /// amount counts as 0 but still yields a hint.
        /// </summary>
        private decimal Ritenuta(XElement? dok)
        {
            foreach (XElement dr in z.Elemente(dok, "DatiRitenuta"))
            {
                // Ritenuta d'acconto: Der Auftraggeber behält den Betrag ein und führt ihn an das Finanzamt ab.
                string? typ = z.Text(dr, "TipoRitenuta");
                decimal betrag = z.Dezimal(dr, "ImportoRitenuta") ?? 0;
                decimal? satz = z.Dezimal(dr, "AliquotaRitenuta");
                string? grund = z.Text(dr, "CausalePagamento");
                _ritenuta += betrag;
                string text = (typ is not null ? "Ritenuta d'acconto (" + FatturaPaCodes.Ritenuta(typ) + ")" : "Ritenuta d'acconto (Quellensteuer)") +
                    (satz is not null ? " " + Format.Prozent(satz.Value) : "") + ": " + Format.Betrag(betrag, r.Waehrung) + " werden vom Auftraggeber einbehalten und an das Finanzamt abgeführt.";
                r.Hinweise.Add(new(text + (grund is null ? "" : " Zahlungsgrund (Causale): " + grund + "."), "Quellensteuer"));
            }
            // Returns the running field, so calling this twice on one instance would count the
            // amounts twice.
            return _ritenuta;
        }

        /// <summary>
        /// Die Beiträge zur Berufskasse (<c>DatiCassaPrevidenziale</c>) als Zuschläge.
        /// </summary>
        private void DokumentZuAbschlaege(XElement? dok)
        {
            // Each pension fund block becomes a surcharge; a missing ImportoContributoCassa gives
            // a 0 surcharge.
            foreach (XElement cp in z.Elemente(dok, "DatiCassaPrevidenziale"))
            {
                string? typ = z.Text(cp, "TipoCassa");
                decimal? satz = z.Dezimal(cp, "AliquotaIVA");
                string? natura = z.Text(cp, "Natura");
                string? norm = z.Text(cp, "RiferimentoAmministrazione");
                bool ritenuta = z.Text(cp, "Ritenuta")?.ToUpperInvariant() == "SI";
                // The tax category is chosen from the matching summary line in the same way as for
                // positions.
                r.ZuAbschlaege.Add(new ZuAbschlag
                {
                    IstZuschlag = true,
                    Betrag = z.Dezimal(cp, "ImportoContributoCassa") ?? 0,
                    Basis = z.Dezimal(cp, "ImponibileCassa"),
                    Prozent = z.Dezimal(cp, "AlCassa"),
                    SteuerKategorie = Kategorie(satz, natura,
                        _riepiloghi.FirstOrDefault(x => x.Satz == satz && x.Natura == natura)?.Esigibilitaet),
                    SteuerSatz = satz,
                    Grund = Verbinde(" · ",
                        "Beitrag Berufskasse (Cassa previdenziale) " + FatturaPaCodes.MitCode(typ, FatturaPaCodes.Cassa),
                        ritenuta ? "unterliegt der Quellensteuer" : null,
                        norm is not null ? "Ref. " + norm : null),
                });
            }
        }

        /// <summary>
        /// Die Stempelsteuer (<c>DatiBollo</c>): ein Hinweis und, falls angegeben, der Betrag.
        /// </summary>
        private (decimal Betrag, bool VonUnsGesetzt)? Bollo(XElement? dok)
        {
            // Without DatiBollo there is no stamp duty hint and nothing is returned.
            XElement? bo = z.Element(dok, "DatiBollo");
            if (bo is null) return null;
            string? virtuell = z.Text(bo, "BolloVirtuale");
            decimal? betrag = z.Dezimal(bo, "ImportoBollo");
            r.Hinweise.Add(new(
                "Imposta di bollo" +
                (virtuell?.ToUpperInvariant() == "SI" ? " wird virtuell entrichtet" : "") +
                (betrag is { } b ? ": " + Format.Betrag(b, r.Waehrung) : "") + ".",
                "Stempelsteuer"));
            // The hint is added even without an amount, but only an amount lets Summen check the
            // stamp duty against the totals. The flag is always false here.
            if (betrag is not { } wert) return null;
            return (wert, false);
        }

        /// <summary>
        /// Fills r.Summen from the summary lines and the document total and records whether the
        /// document-level discount is already in that total.
        /// </summary>
        private void Summen(XElement? dok, (decimal Betrag, bool VonUnsGesetzt)? bollo)
        {
            Summen s = r.Summen;
            decimal? brutto = z.Dezimal(dok, "ImportoTotaleDocumento");
            decimal? rundung = z.Dezimal(dok, "Arrotondamento");
            // Net and tax come from the summary lines, not from the positions; both stay null
            // without summary lines.
            decimal? netto = _riepiloghi.Count == 0 ? null : _riepiloghi.Sum(x => x.Basis);
            decimal? steuer = _riepiloghi.Count == 0 ? null : _riepiloghi.Sum(x => x.Steuer);
            // The stamp duty check needs the duty amount, net, tax and document total all present.
            if (bollo is { } stempel && netto is decimal n && steuer is decimal ust && brutto is decimal b)
            {
                // Ist die Stempelsteuer im Gesamtbetrag enthalten, nicht aber in der Zusammenfassung,
                // wird sie als nicht steuerbarer Zuschlag ergänzt.
                decimal summe = n + ust;
                // Example: net 100, tax 22, total 124, duty 2. The total differs from 122 by more
                // than a cent but equals 122 plus 2, so the duty is added as an out-of-scope
                // surcharge and tax line.
                if (Math.Abs(b - summe) > Toleranz &&
                    (Math.Abs(b - (summe + stempel.Betrag)) <= Toleranz ||
                     rundung is decimal dr && Math.Abs(b - (summe + stempel.Betrag + dr)) <= Toleranz))
                {
                    r.ZuAbschlaege.Add(new()
                    {
                        IstZuschlag = true,
                        Betrag = stempel.Betrag,
                        Grund = "Stempelsteuer (Imposta di bollo)",
                        SteuerKategorie = "O",
                        SteuerSatz = 0,
                    });
                    r.Steuern.Add(new()
                    {
                        Kategorie = "O",
                        Satz = 0,
                        Basis = stempel.Betrag,
                        Betrag = 0,
                        Befreiungsgrund = "Stempelsteuer (Imposta di bollo), nicht steuerbar",
                    });
                    // Net is raised by the duty, so the expected gross below includes it.
                    netto = n + stempel.Betrag;
                }
            }

            // Rabatte und Aufschläge auf den Gesamtbetrag werden auf Netto plus Steuer gerechnet.
            decimal basis = netto is decimal nb && steuer is decimal sb ? nb + sb : r.Positionen.Sum(p => p.Betrag);
            // Document-level discounts work on net plus tax, or on the sum of line amounts when
            // the summary is missing. For example, 10 % on 122 gives 12.20.
            decimal gesamtRabatt = 0;
            List<decimal> prozente = [];
            // Each step moves basis, and the difference before and after is added, so discounts
            // count as positive and surcharges as negative.
            foreach (XElement sm in z.Elemente(dok, "ScontoMaggiorazione"))
            {
                decimal vorher = basis;
                ZuAbschlag za = ScontoMaggiorazione(sm, ref basis);
                gesamtRabatt += vorher - basis;
                // Only pure percentages are listed for the hint text; an entry with a fixed
                // Importo is left out.
                if (za.Prozent is decimal prozent && z.Dezimal(sm, "Importo") is null)
                    prozente.Add(prozent);
            }
            // The returned ZuAbschlag records are used only for their percentages; document-level
            // discounts are not added to r.ZuAbschlaege.
            _gesamtRabatt = gesamtRabatt;

            // Summed after the stamp duty surcharge is possibly added, so it is included in
            // Zuschlaege.
            decimal abschlaege = r.ZuAbschlaege.Where(a => !a.IstZuschlag).Sum(a => a.Betrag);
            decimal zuschlaege = r.ZuAbschlaege.Where(a => a.IstZuschlag).Sum(a => a.Betrag);
            s.Abschlaege = abschlaege == 0 ? null : abschlaege;
            s.Zuschlaege = zuschlaege == 0 ? null : zuschlaege;

            s.Netto = netto;
            s.Steuer = steuer;
            // Tries, in order: no total given, total matches, total includes the discount, total
            // includes discount and rounding, total includes rounding, and finally takes the
            // file's total unchanged.
            if (netto is decimal np && steuer is decimal sp)
            {
                // Der Gesamtbetrag kann den Rabatt auf den Gesamtbetrag und die Rundung bereits enthalten.
                decimal soll = np + sp;
                // Without a document total the expected gross is used and the discount counts as
                // contained, so Zahlung will subtract it.
                if (brutto is null) { s.Brutto = soll; s.Rundung = rundung; _gesamtRabattEnthalten = true; }
                else if (Math.Abs(brutto.Value - soll) <= Toleranz) s.Brutto = brutto;
                else if (Math.Abs(_gesamtRabatt) > Toleranz && Math.Abs(brutto.Value - (soll - _gesamtRabatt)) <= Toleranz)
                {
                    s.Brutto = soll;
                    _gesamtRabattEnthalten = true;
                }
                else if (Math.Abs(_gesamtRabatt) > Toleranz && rundung is { } rd &&
                    Math.Abs(brutto.Value - (soll - _gesamtRabatt + rd)) <= Toleranz)
                { s.Brutto = soll; s.Rundung = rd; _gesamtRabattEnthalten = true; }
                else if (rundung is { } rd2 && Math.Abs(brutto.Value - (soll + rd2)) <= Toleranz)
                { s.Brutto = soll; s.Rundung = rd2; }
                else { s.Brutto = brutto; s.Rundung = rundung; }
            }
            else { s.Brutto = brutto; s.Rundung = rundung; }

            // A discount or surcharge is reported only when it is reflected in the total and
            // larger than one cent in absolute value.
            if (_gesamtRabattEnthalten && Math.Abs(_gesamtRabatt) > Toleranz)
            {
                string prozentText = prozente.Count == 0 ? "" : " (" + string.Join(", ", prozente.Select(Format.Prozent)) + ")";
                if (_gesamtRabatt > 0)
                    r.Hinweise.Add(new(
                        $"Rabatt auf den Gesamtbetrag{prozentText}: {Format.Betrag(_gesamtRabatt, r.Waehrung)} wird nach der Steuer abgezogen.",
                        "Rabatt auf den Gesamtbetrag"));
                else
                {
                    r.Hinweise.Add(new(
                        $"Aufschlag auf den Gesamtbetrag{prozentText}: {Format.Betrag(-_gesamtRabatt, r.Waehrung)} wird nach der Steuer aufgeschlagen.",
                        "Aufschlag auf den Gesamtbetrag"));
                    // A surcharge is also listed as a third-party payment with its positive
                    // amount.
                    r.Drittzahlungen.Add(new("Zuschlag auf den Gesamtbetrag", -_gesamtRabatt,
                        "Aufschlag (Maggiorazione) auf den Gesamtbetrag, nach der Steuer"));
                }
            }
        }

        /// <summary>
        /// Collects payment terms, accounts and instalments from every DatiPagamento and then
        /// reconciles the payable amount with the document total.
        /// </summary>
        private void Zahlung(XElement body, decimal ritenuta)
        {
            Zahlung zahlung = r.Zahlung;
            List<Rate> raten = [];
            List<string> bedingungen = [];
            List<string> weitereZeilen = [];
            List<string> verwendungen = [];
            // IBANs are de-duplicated case-insensitively after spaces are removed, so the same
            // account listed twice yields one entry.
            HashSet<string> gesehen = new(StringComparer.OrdinalIgnoreCase);
            List<string> modalitaten = [];
            // Die erste Zahlungsart und die erste IBAN bestimmen den Zahlungsartcode.
            string? erster = null;
            // The first IBAN across all instalments, together with the first payment method,
            // decides the payment type code.
            string? ersteIban = null;

            foreach (XElement dp in z.Elemente(body, "DatiPagamento"))
            {
                if (z.Text(dp, "CondizioniPagamento") is { } art)
                {
                    string text = FatturaPaCodes.Bedingungen(art);
                    // Condition texts are kept once each, in their first order.
                    if (!bedingungen.Contains(text)) bedingungen.Add(text);
                }

                foreach (XElement d in z.Elemente(dp, "DettaglioPagamento"))
                {
                    string? form = z.Text(d, "ModalitaPagamento");
                    decimal? betrag = z.Dezimal(d, "ImportoPagamento");
                    DateOnly? faellig = Datum(z.Text(d, "DataScadenzaPagamento"));
                    // Every DettaglioPagamento becomes an instalment, even without amount or due
                    // date.
                    raten.Add(new(betrag, faellig, form));

                    string? iban = z.Text(d, "IBAN")?.Replace(" ", "");
                    string? bic = z.Text(d, "BIC");
                    string? empfaenger = Verbinde(" · ", z.Text(d, "Beneficiario"), z.Text(d, "IstitutoFinanziario"));
                    if (iban is not null)
                    {
                        ersteIban ??= iban;
                        // A repeated IBAN is skipped, so the first payee and BIC named for it are
                        // kept.
                        if (gesehen.Add(iban))
                            zahlung.Konten.Add(new(iban, empfaenger, bic));
                    }
                    else if (empfaenger is not null)
                        weitereZeilen.Add(empfaenger);
                    string? abi = z.Text(d, "ABI");
                    string? cab = z.Text(d, "CAB");
                    // Bank codes are listed only when there is no IBAN. At least one code is
                    // present here, so the joined text is never null.
                    if (iban is null && (abi is not null || cab is not null))
                        weitereZeilen.Add(Verbinde(", ", abi is null ? null : "ABI " + abi, cab is null ? null : "CAB " + cab)!);

                    if (form is not null)
                    {
                        // The first payment method is kept, and each distinct method text is
                        // listed once.
                        erster ??= form;
                        string zeile = FatturaPaCodes.MitCode(form, FatturaPaCodes.Modalita);
                        if (!modalitaten.Contains(zeile)) modalitaten.Add(zeile);
                    }
                    if (z.Text(d, "CodicePagamento") is { } zahlungscode && !verwendungen.Contains(zahlungscode))
                        verwendungen.Add(zahlungscode);

                    DateOnly? wann = Datum(z.Text(d, "DataRiferimentoTerminiPagamento"));
                    if (z.Text(d, "GiorniTerminiPagamento") is { } tage)
                        weitereZeilen.Add("Zahlungsfrist " + tage + " Tage" + (wann is null ? "" : " ab " + Format.Datum(wann.Value)));
                    else if (wann is not null)
                        weitereZeilen.Add("Bezugsdatum der Zahlungsfrist " + Format.Datum(wann.Value));

                    decimal? skonto = z.Dezimal(d, "ScontoPagamentoAnticipato");
                    DateOnly? skontoBis = Datum(z.Text(d, "DataLimitePagamentoAnticipato"));
                    // Each early payment discount becomes its own Skonto text with the currency of
                    // the invoice.
                    if (skonto is decimal sk)
                        zahlung.Skonto.Add(Format.Betrag(sk, r.Waehrung) + " Skonto" +
                            (skontoBis is { } bis0 ? " bei Zahlung bis " + Format.Datum(bis0) : ""));
                    decimal? strafe = z.Dezimal(d, "PenalitaPagamentiRitardati");
                    DateOnly? strafeAb = Datum(z.Text(d, "DataDecorrenzaPenale"));
                    if (strafe is decimal straf)
                        weitereZeilen.Add("Verzugsstrafe " + Format.Betrag(straf, r.Waehrung) +
                            (strafeAb is { } bis ? " ab " + Format.Datum(bis) : ""));

                    string? name = Verbinde(" ", z.Text(d, "TitoloQuietanzante"), z.Text(d, "NomeQuietanzante"), z.Text(d, "CognomeQuietanzante"));
                    string? steuer = z.Text(d, "CFQuietanzante");
                    string? behoerde = z.Text(d, "CodUfficioPostale");
                    if (name is not null || steuer is not null)
                        weitereZeilen.Add("Quittierender: " + Verbinde(", ", name, steuer));
                    if (behoerde is not null)
                        weitereZeilen.Add("Postamt " + behoerde);
                }
            }

            // No payment method at all leaves the type code null even when an IBAN exists.
            zahlung.ArtCode = erster is null ? null : FatturaPaCodes.Zahlungsart(erster, ersteIban);
            zahlung.ArtText = modalitaten.Count == 0 ? null : string.Join(", ", modalitaten);
            zahlung.Verwendungszweck = verwendungen.Count == 0 ? null : string.Join(", ", verwendungen);
            // Earliest due date of all instalments; LINQ Min over nullable values returns null
            // when none has a due date.
            r.Faelligkeit = raten.Where(x => x.Faellig is not null).Select(x => x.Faellig).Min();

            // Decided before the terms text because equal alternative amounts are shown
            // differently from instalments.
            bool alternativ = SindAlternativen(raten, bedingungen, ritenuta);

            List<string> teile = [];
            if (bedingungen.Count > 0) teile.Add(string.Join(", ", bedingungen));
            if (alternativ)
            {
                var wege = raten.Select(x => x.Modalitaet).Where(x => x is not null)
                    .Select(x => FatturaPaCodes.Modalita(x!)).Distinct().ToList();
                // Alternatives need at least two amounts, so First always finds an instalment with
                // an amount here.
                decimal jeder = raten.First(x => x.Betrag is not null).Betrag!.Value;
                string betragText = Format.Betrag(jeder, r.Waehrung);
                teile.Add(wege.Count <= 1
                    ? "Zahlung wahlweise auf eines der angegebenen Konten (je " + betragText + ")"
                    : "Zahlung wahlweise per " + string.Join(" oder ", wege) + " (je " + betragText + ")");
            }
            else if (raten.Count > 1)
                for (int i = 0; i < raten.Count; i++)
                {
                    Rate x = raten[i];
                    string? form = x.Modalitaet is null ? null : FatturaPaCodes.Modalita(x.Modalitaet);
                    teile.Add("Rate " + (i + 1) + ": " +
                        Verbinde(" ", x.Betrag is { } b ? Format.Betrag(b, r.Waehrung) : null,
                            x.Faellig is { } f ? "fällig am " + Format.Datum(f) : null,
                            form is not null ? "(" + form + ")" : null));
                }
            // Extra lines follow the conditions and instalments, and the whole text is joined with
            // line breaks.
            teile.AddRange(weitereZeilen);
            zahlung.Bedingungen = teile.Count == 0 ? null : string.Join("\n", teile);

            // Der Zahlbetrag: die Summe der Raten oder, ohne Beträge, der Gesamtbetrag abzüglich dessen, was
            // der Auftraggeber einbehält. Eine Differenz zum Gesamtbetrag wird als Einbehalt erklärt, wenn sie zu
            // einer Kombination aus Quellensteuer, Split Payment und Rabatt auf den Gesamtbetrag passt.
            Summen s = r.Summen;
            // Instalments without an amount are ignored in the sum.
            decimal? summe = raten.Where(x => x.Betrag is not null).Sum(x => x.Betrag);
            bool mitBetraegen = raten.Any(x => x.Betrag is not null);
            // Without a gross total no reconciliation is possible; the payable amount is the
            // instalment sum or null.
            if (s.Brutto is not decimal brutto)
            {
                s.Zahlbetrag = mitBetraegen ? summe : null;
                return;
            }
            // Expected amount: gross plus rounding minus the document discount when that discount
            // is already in the total. Example: 122 + 0 − 10 = 112.
            decimal rabatt = _gesamtRabattEnthalten ? _gesamtRabatt : 0;
            decimal soll = brutto + (s.Rundung ?? 0) - rabatt;
            // Only a positive contained discount is recorded as deducted; a contained surcharge
            // adds nothing here.
            decimal abgezogen = Math.Max(rabatt, 0);
            s.Einbehalt = abgezogen > 0 ? abgezogen : null;
            decimal split = _riepiloghi.Where(x => x.Esigibilitaet == "S").Sum(x => x.Steuer);
            // A positive discount that the total does not reflect stays open and is used only for
            // matching and hinting.
            decimal offen = _gesamtRabattEnthalten ? 0 : Math.Max(_gesamtRabatt, 0);

            // Without instalment amounts the payable amount is the expected amount minus
            // withholding tax and split payment VAT.
            if (!mitBetraegen)
            {
                s.Zahlbetrag = soll;
                decimal einbehalt = ritenuta + split;
                if (einbehalt > 0)
                {
                    EinbehaltBuchen(einbehalt, GrundText(ritenuta > 0, split > 0, false));
                    s.Zahlbetrag = soll - einbehalt;
                }
                if (offen > 0) OffenerRabattHinweis(offen);
                return;
            }

            // For alternatives one payment settles the invoice, so only a single amount counts as
            // payable.
            if (alternativ)
                summe = raten.First(x => x.Betrag is not null).Betrag;
            s.Zahlbetrag = summe;
            decimal differenz = soll - (summe ?? 0);
            // A sum at or above the expected amount minus one cent needs no explanation; an
            // overpayment also ends here.
            if (differenz <= Toleranz)
            {
                if (offen > 0) OffenerRabattHinweis(offen);
                return;
            }
            // Each non-empty combination of withholding, split payment and open discount is tried.
            // Example: gross 1000, withholding 200, instalments 800 give a gap of 200, which
            // matches withholding alone.
            foreach ((bool rt, bool sp, bool g) in Teilmengen(ritenuta > 0, split > 0, offen > 0))
            {
                if (!rt && !sp && !g) continue;
                // The first combination within one cent wins and the whole gap is booked; without
                // a match the gap stays unexplained.
                if (Math.Abs(differenz - ((rt ? ritenuta : 0) + (sp ? split : 0) + (g ? offen : 0))) <= Toleranz)
                {
                    EinbehaltBuchen(differenz, GrundText(rt, sp, g));
                    return;
                }
            }
            if (offen > 0) OffenerRabattHinweis(offen);
        }

        /// <summary>
        /// Ob die Raten gleich hohe Alternativen sind (etwa mehrere Konten für denselben Betrag) statt
        /// Teilzahlungen.
        /// </summary>
        private bool SindAlternativen(List<Rate> raten, List<string> bedingungen, decimal ritenuta)
        {
            // Equal amounts are alternatives only when there are at least two, a gross total
            // exists, the terms are not TP01, and all amounts lie within one cent of each other.
            List<decimal> betraege = [.. raten.Where(x => x.Betrag is not null).Select(x => x.Betrag!.Value)];
            if (betraege.Count < 2 || r.Summen.Brutto is not decimal brutto ||
                bedingungen.Contains(FatturaPaCodes.Bedingungen("TP01")) ||
                betraege.Max() - betraege.Min() > Toleranz)
                return false;
            // Builds the same expected amount as Zahlung, including the contained discount and
            // rounding.
            decimal rabatt = _gesamtRabattEnthalten ? _gesamtRabatt : 0;
            decimal soll = brutto + (r.Summen.Rundung ?? 0) - rabatt;
            decimal split = _riepiloghi.Where(x => x.Esigibilitaet == "S").Sum(x => x.Steuer);
            decimal offen = _gesamtRabattEnthalten ? 0 : Math.Max(_gesamtRabatt, 0);
            // Every combination of deductions gives one candidate amount, including the undeducted
            // total itself.
            List<decimal> erwartet = [.. Teilmengen(ritenuta > 0, split > 0, offen > 0).Select(m =>
                soll - (m.rt ? ritenuta : 0) - (m.sp ? split : 0) - (m.g ? offen : 0))];
            bool Passt(decimal x) => erwartet.Any(e => Math.Abs(e - x) <= Toleranz);
            // Example: two instalments of 1000 with gross 1000 match the first candidate, so they
            // are alternatives. Under TP02 they also count as alternatives when their sum matches
            // no candidate.
            return Passt(betraege[0]) || (bedingungen.Contains(FatturaPaCodes.Bedingungen("TP02")) && !Passt(betraege.Sum()));
        }

        /// <summary>
        /// Alle Kombinationen der vorhandenen Abzüge: Quellensteuer, Split Payment und Rabatt auf den Gesamtbetrag.
        /// </summary>
        private static IEnumerable<(bool rt, bool sp, bool g)> Teilmengen(bool ritenuta, bool split, bool rabatt)
        {
            // Yields 2^k tuples for k present deductions, in the order rt, then sp, then g,
            // starting with all false. With withholding and split payment: (F,F,F), (F,T,F),
            // (T,F,F), (T,T,F).
            foreach (bool rt in ritenuta ? new[] { false, true } : new[] { false })
                foreach (bool sp in split ? new[] { false, true } : new[] { false })
                    foreach (bool g in rabatt ? new[] { false, true } : new[] { false })
                        yield return (rt, sp, g);
        }

        private static string GrundText(bool ritenuta, bool split, bool rabatt)
        {
            // Withholding together with split payment gets one combined sentence; every other mix
            // joins the single texts with "; ".
            if (ritenuta && split && !rabatt)
                return "Quellensteuer (Ritenuta d'acconto) und Umsatzsteuer bei Split Payment, die der Auftraggeber einbehält bzw. an das Finanzamt zahlt";
            List<string> teile = [];
            if (ritenuta) teile.Add("Quellensteuer (Ritenuta d'acconto), die der Auftraggeber einbehält");
            if (split) teile.Add("Umsatzsteuer bei Split Payment, die der Auftraggeber an das Finanzamt zahlt");
            if (rabatt) teile.Add("Rabatt auf den Gesamtbetrag (Sconto), der nach der Steuer abgezogen wird");
            return string.Join("; ", teile);
        }

        private void EinbehaltBuchen(decimal betrag, string grund)
        {
            // Adds to an Einbehalt that may already hold the contained document discount.
            r.Summen.Einbehalt = (r.Summen.Einbehalt ?? 0) + betrag;
            r.Hinweise.Add(new(
                $"Vom Gesamtbetrag sind {Format.Betrag(betrag, r.Waehrung)} abgezogen: {grund}. Der Betrag steht in der Summe unter „Einbehalt / Abzug“ und wird nicht an den Rechnungssteller gezahlt.",
                "Zahlbetrag"));
        }

        /// <summary>
        /// Used whenever a discount exists that neither the total nor any matched retention
        /// accounts for.
        /// </summary>
        private void OffenerRabattHinweis(decimal betrag) =>
            r.Hinweise.Add(new(
                "Die Datei nennt einen Rabatt auf den Gesamtbetrag von " + Format.Betrag(betrag, r.Waehrung) +
                ", der im Gesamtbetrag nicht berücksichtigt ist.",
                "Rabatt auf den Gesamtbetrag"));

        private void Veicoli(XElement body)
        {
            if (z.Element(body, "DatiVeicoli") is not { } v) return;
            DateOnly? zugelassen = Datum(z.Text(v, "Data"));
            string? km = z.Text(v, "TotalePercorso");
            // Without a date and mileage the hint is just "Fahrzeug".
            r.Hinweise.Add(new("Fahrzeug" + Verbinde(", ",
                zugelassen is not null ? " erstmals zugelassen am " + Format.Datum(zugelassen.Value) : null,
                km is not null ? "Gesamtlaufleistung " + km : null), "Fahrzeug"));
        }

        private void Anhaenge(XElement body)
        {
            // Every Allegati element becomes one attachment, named "Anhang" when NomeAttachment is
            // missing.
            foreach (XElement a in z.Elemente(body, "Allegati"))
            {
                string name = z.Text(a, "NomeAttachment") ?? "Anhang";
                string? format = z.Text(a, "FormatoAttachment");
                string? komprimiert = z.Text(a, "AlgoritmoCompressione");
                string? beschreibung = z.Text(a, "DescrizioneAttachment");
                XElement? element = z.Element(a, "Attachment");
                z.Markiere(element, true);
                // Base64-Daten ohne Zeilenumbrüche und Leerzeichen.
                byte[] nutzlast = [];
                // All whitespace is removed before decoding, so wrapped Base64 lines still decode.
                string daten = element is null ? "" : string.Concat(element.Value.Where(c => !char.IsWhiteSpace(c)));
                if (daten.Length > 0)
                {
                    try
                    {
                        nutzlast = Convert.FromBase64String(daten);
                    }
                    catch (FormatException)
                    {
                        // Invalid Base64 keeps the attachment with an empty payload and adds a
                        // reader message.
                        z.Meldungen.Add("Anhang „" + name + "“ enthält ungültige Base64-Daten.");
                    }
                }
                // Known format codes get a MIME type, matched case-insensitively; any other format
                // text is passed through as given, and null stays null.
                string? mime = format?.ToUpperInvariant() switch
                {
                    "PDF" => "application/pdf",
                    "XML" => "application/xml",
                    "TXT" => "text/plain",
                    "CSV" => "text/csv",
                    "JPG" or "JPEG" => "image/jpeg",
                    "PNG" => "image/png",
                    "TIF" or "TIFF" => "image/tiff",
                    "ZIP" => "application/zip",
                    _ => format,
                };
                string? hinweis = Verbinde(" ", beschreibung,
                    komprimiert is not null ? "(komprimiert mit " + komprimiert + ")" : null);
                // The final argument is always null here.
                r.Anhaenge.Add(new(name, mime, hinweis, nutzlast, null));
            }
        }

        // ---------- vereinfachte Fassung ----------

        private void Vereinfacht(XElement body)
        {
            // The simplified variant reuses the ordinary document header reader for type,
            // currency, date, number and reasons.
            XElement? gen = z.Element(body, "DatiGenerali");
            Dokument(z.Element(gen, "DatiGeneraliDocumento"));
            XElement? bezug = z.Element(gen, "DatiFatturaRettificata");
            // The corrected invoice's number and date become a predecessor; a missing number
            // leaves no predecessor even when a date exists.
            if (bezug is not null)
            {
                string? nummer = z.Text(bezug, "NumeroFR");
                DateOnly? datum = Datum(z.Text(bezug, "DataFR"));
                if (nummer is not null) r.Vorgaengerrechnungen.Add(new(nummer, datum));
                // Die übrigen Angaben der berichtigten Rechnung werden als Hinweis wiedergegeben.
                List<XElement> zusatz = bezug.Descendants()
                    .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && e.Name.LocalName is not ("NumeroFR" or "DataFR")).ToList();
                // Every remaining non-empty leaf under the correction block goes into one hint as
                // name: value pairs.
                foreach (XElement e in zusatz) z.Markiere(e, false);
                if (zusatz.Count > 0)
                    r.Hinweise.Add(new(string.Join("; ", zusatz.Select(
                        e => e.Name.LocalName + ": " + e.Value.Trim())), "Berichtigung"));
            }

            // Jedes DatiBeniServizi wird zu einer Position; die Beträge sind brutto, netto wird errechnet.
            Dictionary<(string Kategorie, decimal? Satz, string? Befreiungsgrund), (decimal Netto, decimal Steuer, string? Grund)> steuern = [];
            decimal endsumme = 0;
            int zeile = 0;
            foreach (XElement beni in z.Elemente(body, "DatiBeniServizi"))
            {
                zeile++;
                // Amounts here include VAT; a missing Importo counts as 0.
                decimal brutto = z.Dezimal(beni, "Importo") ?? 0;
                decimal? satz = z.Dezimal(beni, "DatiIVA/Aliquota");
                decimal? steuer = z.Dezimal(beni, "DatiIVA/Imposta");
                string? natura = z.Text(beni, "Natura");
                string? norm = z.Text(beni, "RiferimentoNormativo");
                // Without an explicit tax the VAT is taken out of the gross: 122 at 22 % gives
                // Rund(122 × 22 / 122) = 22. Exempt lines and a missing or zero rate give 0.
                if (steuer is null)
                    steuer = natura is not null || satz is null or 0 ? 0 : Rund(brutto * satz.Value / (100 + satz.Value));
                // Net is always gross minus tax, so position amounts are net.
                decimal netto = brutto - steuer.Value;
                // Without a rate the rate is derived from tax and net: tax 22 on net 100 gives 22.
                // Without tax or with zero net it stays null.
                decimal? relevante = satz is not null ? satz
                    : netto != 0 && steuer.Value != 0 ? Rund(steuer.Value / netto * 100)
                    : null;
                // Natura decides first, then a rate of 0 gives Z; any other rate, including null,
                // gives S.
                string kategorie = natura is not null ? FatturaPaCodes.NaturaKategorie(natura)
                    : relevante is 0 ? "Z" : "S";

                Position p = new()
                {
                    Id = zeile.ToString(CultureInfo.InvariantCulture),
                    Bezeichnung = z.Text(beni, "Descrizione"),
                    Menge = 1,
                    Preis = netto,
                    Betrag = netto,
                    SteuerKategorie = kategorie,
                    SteuerSatz = relevante,
                };
                p.Zusatzangaben.Add(new("Betrag laut Rechnung (inkl. USt)", Format.Betrag(brutto, r.Waehrung)));
                if (natura is not null) p.Zusatzangaben.Add(new("Natura", FatturaPaCodes.MitCode(natura, FatturaPaCodes.Natura)));
                r.Positionen.Add(p);

                string? grund = natura is not null || norm is not null
                    ? Verbinde(": ", natura is not null ? FatturaPaCodes.MitCode(natura, FatturaPaCodes.Natura) : null, norm)
                    : null;
                // Lines with the same category, rate and reason are merged into one tax entry by
                // adding net and tax.
                var schluessel = (kategorie, relevante, grund);
                // TryGetValue leaves a zeroed tuple for a new key, so the first line starts the
                // sums at 0.
                steuern.TryGetValue(schluessel, out (decimal Netto, decimal Steuer, string? Grund) b);
                steuern[schluessel] = (b.Netto + netto, b.Steuer + steuer.Value, grund);
                endsumme += brutto;
            }
            // Each collected group becomes one tax breakdown line.
            foreach (KeyValuePair<(string Kategorie, decimal? Satz, string? Befreiungsgrund), (decimal Netto, decimal Steuer, string? Grund)> ze in steuern)
            {
                (string kategorie, decimal? satz, _) = ze.Key;
                (decimal netto, decimal steuer, string? grund) = ze.Value;
                r.Steuern.Add(new()
                {
                    Kategorie = kategorie,
                    Satz = satz,
                    Basis = netto,
                    Betrag = steuer,
                    Befreiungsgrund = grund
                });
            }

            // Totals are set only when at least one line exists; otherwise they stay as they were.
            if (r.Positionen.Count > 0)
            {
                r.Hinweise.Add(new("Die Beträge sind einschließlich Umsatzsteuer angegeben, die Nettobeträge sind errechnet.", "Vereinfachte Rechnung"));
                r.Summen.Positionen = r.Positionen.Sum(p => p.Betrag);
                r.Summen.Netto = r.Summen.Positionen;
                r.Summen.Steuer = r.Steuern.Sum(t => t.Betrag);
                // Gross and payable amount are the sum of the gross Importo values, not net plus
                // computed tax, so rounding in the tax cannot shift them.
                r.Summen.Brutto = endsumme;
                r.Summen.Zahlbetrag = endsumme;
            }
            Veicoli(body);
        }

        // ---------- Hilfen ----------

        private DateOnly? Datum(string? text)
        {
            // Missing text is not an error and gives no note.
            if (text is null) return null;
            // Only the first ten characters are parsed, so a value with a time part still yields
            // its date.
            if (DateOnly.TryParseExact(text.Length >= 10 ? text[..10] : text, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d))
                return d;
            // Unparseable dates go into the reader notes of the current target, which for the
            // header pass is the template invoice.
            r.LeserHinweise.Add("Datum im unbekannten Format: " + text);
            return null;
        }

        /// <summary>
        /// Midpoints round away from zero: 2.345 becomes 2.35, where banker's rounding would give
        /// 2.34.
        /// </summary>
        private static decimal Rund(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

        private static string? Verbinde(string trenner, params string?[] teile)
        {
            // Null, empty and whitespace-only parts are dropped: Verbinde(", ", "A", null, " ")
            // gives "A", and no usable part gives null.
            var verwendbar = teile.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            return verwendbar.Count == 0 ? null : string.Join(trenner, verwendbar);
        }

        /// <summary>
        /// Eine Bezugsangabe: Nummer und Datum an die Zielliste oder als Hinweis, CUP- und CIG-Codes und der
        /// Auftrags- oder Vereinbarungscode an die gesammelten Codes. Bei Bestellungen bekommen die genannten
        /// Zeilen die Bestellposition.
        /// </summary>
        private void AuftragsVerweis(XElement e, List<string>? ziel, string? hinweisName, bool bestellposition,
            ref (List<string> cups, List<string> cigs, List<string> codes) a)
        {
            // Shared by orders, contracts, agreements and receipts, which all use IdDocumento,
            // Data and NumItem.
            string? nummer = z.Text(e, "IdDocumento");
            DateOnly? datum = Datum(z.Text(e, "Data"));
            string? zeile = z.Text(e, "NumItem");
            List<string> zeilenbezug = z.Texte(e, "RiferimentoNumeroLinea");

            // Only order references with NumItem touch positions, and only positions without a
            // Bestellposition, so the first matching order wins.
            if (bestellposition && zeile is not null)
                foreach (string nr in zeilenbezug)
                    if (r.Positionen.FirstOrDefault(p => p.Id == nr) is { } position &&
                        position.Bestellposition is null)
                        position.Bestellposition = zeile;

            // The number is shown with its date when one exists; without a number nothing is
            // added, even with a date.
            string? wert = nummer is null ? null : datum is null ? nummer : nummer + " vom " + Format.Datum(datum.Value);
            if (wert is not null)
            {
                // A target list takes precedence; hinweisName is used only when no list is passed.
                if (ziel is not null) ziel.Add(wert);
                else if (hinweisName is not null) r.Hinweise.Add(new(hinweisName + " " + wert, "Referenz"));
            }

            // Codes are de-duplicated by exact, case-sensitive comparison.
            if (z.Text(e, "CodiceCUP") is { } cup && !a.cups.Contains(cup)) a.cups.Add(cup);
            if (z.Text(e, "CodiceCIG") is { } cig && !a.cigs.Contains(cig)) a.cigs.Add(cig);
            // Each new order or agreement code is also reported as a hint, once per invoice.
            if (z.Text(e, "CodiceCommessaConvenzione") is { } code && !a.codes.Contains(code))
            {
                a.codes.Add(code);
                r.Hinweise.Add(new("Auftrags- oder Vereinbarungscode: " + code, "Referenz"));
            }
        }
    }
}
