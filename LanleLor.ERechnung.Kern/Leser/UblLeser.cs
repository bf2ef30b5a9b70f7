/*
 * Converts a UBL Invoice or CreditNote XML document into a Rechnung model. Lies checks the root
 * element's name and namespace, then gives the work to a fresh Verarbeitung. Verarbeitung reads
 * the document in a fixed order: header, notes, references, parties, delivery, payment,
 * document-level allowances and charges, taxes, totals and then the lines, recursing into
 * sub-lines. Every XML access goes through one XmlZugriff built with the prefix table. Values the
 * model has no field for become topic-labelled Hinweise on the document or Zusatzangaben on a
 * line. At the end, the access object's NichtGelesen result and its Meldungen are copied onto the
 * result.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Lies eine UBL-Rechnung oder -Gutschrift und erzeugt daraus eine <see cref="Rechnung"/>.
/// </summary>
public static partial class UblLeser
{
    /// <summary>
    /// Used both to recognise the root element and, through the prefix table, to resolve the "inv"
    /// and "cn" prefixes.
    /// </summary>
    private const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string NsCreditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";

    /// <summary>
    /// Maps each prefix used in the path strings below ("cac:", "cbc:", "ext:" and so on) to its
    /// namespace. A path that uses a prefix not in this table has no mapping here.
    /// </summary>
    private static readonly Dictionary<string, string> Praefixe = new()
    {
        ["inv"] = NsInvoice,
        ["cn"] = NsCreditNote,
        ["cac"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
        ["cbc"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
        ["ext"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2",
    };

    /// <summary>Eine mit Rautenzeichen eingefasste Buchstaben- und Zifferngruppe am Anfang eines Hinweises.</summary>
    [GeneratedRegex("^#([A-Za-z0-9_]+)#(.*)$", RegexOptions.Singleline)]
    private static partial Regex ThemaRegex();

    /// <summary>
    /// Single public entry point. It throws ArgumentNullException for a null document and
    /// ArgumentException for any other root. Otherwise it returns a fully populated Rechnung.
    /// </summary>
    public static Rechnung Lies(XDocument dok)
    {
        ArgumentNullException.ThrowIfNull(dok);
        var z = new XmlZugriff(dok, Praefixe);
        var wurzel = z.Wurzel;
        // The comparison includes the namespace, so a root named Invoice or CreditNote in any
        // other namespace is rejected by the check below.
        bool gutschrift = wurzel.Name == XName.Get("CreditNote", NsCreditNote);
        if (!gutschrift && wurzel.Name != XName.Get("Invoice", NsInvoice))
            throw new ArgumentException("Das Dokument ist weder UBL Invoice noch UBL CreditNote.", nameof(dok));
        // Each call builds its own Verarbeitung, so per-read state such as the fallback currency
        // is never shared between two documents.
        return new Verarbeitung(z, gutschrift).Lies();
    }

    /// <summary>Alles, was sich auf ein Lesen bezieht. Nur einmal verwendet; in den Zeilen wird dieselben
    /// Hilfsmittel benutzt, nur mit den Unterzeilen als Kinder.</summary>
    private sealed class Verarbeitung(XmlZugriff z, bool gutschrift)
    {
        /// <summary>
        /// The one access object for the whole read. Every Text, Element and Dezimal call below
        /// goes through it, including calls whose result is thrown away.
        /// </summary>
        private readonly XmlZugriff zugriff = z;
        /// <summary>
        /// Selects between the credit-note and invoice element names wherever the two vocabularies
        /// differ: line names, the type code and the quantity element.
        /// </summary>
        private readonly bool gutschrift = gutschrift;

        /// <summary>Die Währung der Vorgangssummen; voreingestellt der Euro.</summary>
        private string waehrung = "EUR";

        /// <summary>
        /// The document's root element, which Lies has already checked to be an Invoice or a
        /// CreditNote.
        /// </summary>
        private XElement Wurzel => zugriff.Wurzel;
        /// <summary>
        /// Invoice lines and credit-note lines use different element names. The same distinction
        /// applies to sub-lines, quantities and type codes.
        /// </summary>
        private string ZeilenName => gutschrift ? "cac:CreditNoteLine" : "cac:InvoiceLine";
        private string UnterzeilenName => gutschrift ? "cac:SubCreditNoteLine" : "cac:SubInvoiceLine";

        /// <summary>
        /// Fills the model step by step, and the order matters. The waehrung field must be set
        /// before any BetragText call. Creditor identifiers are collected from the parties before
        /// LiesZahlung runs. NichtGelesen is read only after every other read.
        /// </summary>
        public Rechnung Lies()
        {
            var rechnung = new Rechnung();

            // The extensions block is handed to Markiere with true before any other element is
            // read. None of its content is mapped into the model.
            zugriff.Markiere(zugriff.Element(Wurzel, "ext:UBLExtensions"), true);

            // Text returns null when an element is absent, so the model keeps missing values as
            // null rather than as empty strings.
            rechnung.Spezifikation = zugriff.Text(Wurzel, "cbc:CustomizationID");
            rechnung.Prozess = zugriff.Text(Wurzel, "cbc:ProfileID");
            rechnung.Nummer = zugriff.Text(Wurzel, "cbc:ID");
            // Datum turns an unparseable date into null and records a message, so these three
            // properties never receive an invalid value.
            rechnung.Datum = Datum(Wurzel, "cbc:IssueDate");
            rechnung.Faelligkeit = Datum(Wurzel, "cbc:DueDate");
            rechnung.Steuerzeitpunkt = Datum(Wurzel, "cbc:TaxPointDate");
            // Credit notes and invoices carry their type code in differently named elements.
            rechnung.ArtCode = zugriff.Text(Wurzel, gutschrift ? "cbc:CreditNoteTypeCode" : "cbc:InvoiceTypeCode");
            // If the document states no currency, EUR is assumed. Rechnung.Waehrung is therefore
            // never null after this line.
            rechnung.Waehrung = zugriff.Text(Wurzel, "cbc:DocumentCurrencyCode") ?? "EUR";
            rechnung.SteuerWaehrung = zugriff.Text(Wurzel, "cbc:TaxCurrencyCode");
            rechnung.Buchungsreferenz = zugriff.Text(Wurzel, "cbc:AccountingCost");
            rechnung.Kaeuferreferenz = zugriff.Text(Wurzel, "cbc:BuyerReference");
            // The currency is copied into the field that BetragMitWaehrung falls back on. This
            // must happen before LiesLieferung, LiesSteuern and the lines format any amount.
            waehrung = rechnung.Waehrung;

            // Freitexte. Je Hinweis kann vorn ein Thema stehen, zwischen Rautenzeichen eingefasst.
            foreach (string roh in zugriff.Texte(Wurzel, "cbc:Note"))
            {
                // The pattern needs a topic of letters, digits or underscores between two hash
                // signs at the very start. With Singleline, the rest of a multi-line note is
                // captured whole. For example, "#ABC# Heute geliefert" gives topic "ABC" and text
                // "Heute geliefert" after Trim.
                var treffer = ThemaRegex().Match(roh);
                // A note without a leading topic is kept exactly as read, untrimmed and without a
                // topic.
                rechnung.Hinweise.Add(treffer.Success
                    ? new Hinweistext(treffer.Groups[2].Value.Trim(), treffer.Groups[1].Value)
                    : new Hinweistext(roh));
            }

            zugriff.Text(Wurzel, "cbc:UBLVersionID");    // Bezeichnet die UBL-Fassung des Schemas, nicht die Rechnung.
            // Notiz drops null or blank values, so absent elements add no empty notes.
            Notiz(rechnung, "Dokument-UUID", zugriff.Text(Wurzel, "cbc:UUID"));
            Notiz(rechnung, "Uhrzeit der Ausstellung", zugriff.Text(Wurzel, "cbc:IssueTime"));
            Notiz(rechnung, "Profile Execution ID", zugriff.Text(Wurzel, "cbc:ProfileExecutionID"));

            // The note text is built from three child values. For example, source "USD", rate
            // "0.9" and target "EUR" give "1 USD = 0.9 EUR". A missing value leaves an empty gap,
            // because interpolating null yields nothing.
            if (zugriff.Element(Wurzel, "cac:TaxExchangeRate") is { } umrechnung)
                Notiz(rechnung, "Wechselkurs für die Steuer",
                    $"1 {zugriff.Text(umrechnung, "cbc:SourceCurrencyCode")} = {zugriff.Text(umrechnung, "cbc:CalculationRate")} {zugriff.Text(umrechnung, "cbc:TargetCurrencyCode")}");

            // The period element may be absent. The same variable is still passed on to the four
            // reads below.
            var zeitraum = zugriff.Element(Wurzel, "cac:InvoicePeriod");
            Notiz(rechnung, "Abrechnungszeitraum", zugriff.Text(zeitraum, "cbc:Description"));
            rechnung.ZeitraumVon = Datum(zeitraum, "cbc:StartDate");
            rechnung.ZeitraumBis = Datum(zeitraum, "cbc:EndDate");
            rechnung.SteuerzeitpunktCode = zugriff.Text(zeitraum, "cbc:DescriptionCode");

            // Both the buyer's order number and the seller's sales order number come from the
            // single OrderReference element.
            var bestellung = zugriff.Element(Wurzel, "cac:OrderReference");
            rechnung.Bestellnummer = zugriff.Text(bestellung, "cbc:ID");
            rechnung.Auftragsnummer = zugriff.Text(bestellung, "cbc:SalesOrderID");

            // Each referenced earlier invoice is read separately. Its UUID goes into a note
            // whether or not the reference itself is kept.
            foreach (var vorgaenger in zugriff.Elemente(Wurzel, "cac:BillingReference/cac:InvoiceDocumentReference"))
            {
                string? nr = zugriff.Text(vorgaenger, "cbc:ID");
                var datum = Datum(vorgaenger, "cbc:IssueDate");
                // A reference is kept if it has either a number or a date. A missing number
                // becomes an empty string.
                if (nr != null || datum != null)
                    rechnung.Vorgaengerrechnungen.Add(new Referenz(nr ?? "", datum));
                Notiz(rechnung, "UUID der Vorgängerrechnung", zugriff.Text(vorgaenger, "cbc:UUID"));
            }

            // The response code of the discrepancy element is kept only as a note, not in a model
            // field.
            Notiz(rechnung, "Grund der Korrektur (Antwortcode)", zugriff.Text(Wurzel, "cac:DiscrepancyResponse/cbc:ResponseCode"));

            // Weitere Kennungen des Käufers aus 'BuyerCustomerParty'.
            foreach (var kennung in zugriff.Elemente(Wurzel, "cac:BuyerCustomerParty/cac:Party/cac:PartyIdentification/cbc:ID"))
                Notiz(rechnung, "Weitere Käuferkennung", KennungKurz(kennung));

            // Each of these references takes only the ID of the first matching element found by
            // Text.
            rechnung.Lieferavis = zugriff.Text(Wurzel, "cac:DespatchDocumentReference/cbc:ID");
            rechnung.Wareneingang = zugriff.Text(Wurzel, "cac:ReceiptDocumentReference/cbc:ID");
            rechnung.Ausschreibung = zugriff.Text(Wurzel, "cac:OriginatorDocumentReference/cbc:ID");
            rechnung.Vertragsnummer = zugriff.Text(Wurzel, "cac:ContractDocumentReference/cbc:ID");
            Notiz(rechnung, "Vertragsbeschreibung",
                zugriff.Text(Wurzel, "cac:ContractDocumentReference/cbc:DocumentDescription"));
            rechnung.Projektnummer = zugriff.Text(Wurzel, "cac:ProjectReference/cbc:ID");

            // Die Objektkennung steht bei UBL außerhalb der Zeilen, als Verweis mit Dokumentart 130; von dort
            // ist kein Bezug zur einzelnen Zeile zu erkennen.
            foreach (var verweis in zugriff.Elemente(Wurzel, "cac:AdditionalDocumentReference"))
            {
                // A reference with document type code exactly "130" is treated as the object
                // identifier and is never added to the attachments.
                if (zugriff.Text(verweis, "cbc:DocumentTypeCode") == "130")
                {
                    // Only the first reference of type 130 is used; later ones are read but leave
                    // the value unchanged because of ??=.
                    rechnung.Objektkennung ??= new Kennung(zugriff.Text(verweis, "cbc:ID") ?? "",
                        zugriff.Text(verweis, "cbc:ID/@schemeID"));
                    // The description is read, but its value is discarded.
                    zugriff.Text(verweis, "cbc:DocumentDescription");
                    continue;
                }
                // Every other additional document reference becomes an attachment, whatever its
                // type code.
                rechnung.Anhaenge.Add(LiesAnhang(verweis));
            }

            // Die Kennung des Zahlungsempfängers wird als Gläubiger-ID erkannt; unter UBL
            // eine mit 'SEPA' beschriftete Kennung, wenn der Zahlungsempfänger eine eigene Rolle hat.
            string? glaeubiger = null;
            // The seller is read before the payee, and ??= keeps the first SEPA-labelled
            // identifier. If both carry one, the seller's wins. Buyer and tax representative get
            // no callback, so a SEPA identifier of theirs stays an ordinary Kennung.
            rechnung.Verkaeufer = LiesPartei(zugriff.Element(Wurzel, "cac:AccountingSupplierParty/cac:Party"), g => glaeubiger ??= g);
            rechnung.Kaeufer = LiesPartei(zugriff.Element(Wurzel, "cac:AccountingCustomerParty/cac:Party"), null);
            // The payee is stored only when the document names one; otherwise Zahlungsempfaenger
            // is left unchanged.
            if (zugriff.Element(Wurzel, "cac:PayeeParty") is { } zahlungsempfaenger)
                rechnung.Zahlungsempfaenger = LiesPartei(zahlungsempfaenger, g => glaeubiger ??= g);
            if (zugriff.Element(Wurzel, "cac:TaxRepresentativeParty") is { } steuervertreter)
                rechnung.Steuervertreter = LiesPartei(steuervertreter, null);

            // Must run after the header currency is set, because freight amounts are formatted
            // with BetragText.
            LiesLieferung(rechnung);
            // Receives the creditor identifier collected from the parties above, so it must follow
            // them.
            LiesZahlung(rechnung, glaeubiger);

            // Kopfweite Zu- und Abschläge mit ihrer Steuerkategorie.
            foreach (var ab in zugriff.Elemente(Wurzel, "cac:AllowanceCharge"))
                rechnung.ZuAbschlaege.Add(LiesZuAbschlag(ab, mitSteuer: true));

            // Tax totals are read before the document totals and the lines; they do not depend on
            // either.
            LiesSteuern(rechnung);
            LiesSummen(rechnung);

            // This loop variable shadows the primary-constructor parameter of the same name.
            // Inside the loop, z is a line element.
            foreach (var z in zugriff.Elemente(Wurzel, ZeilenName))
                rechnung.Positionen.Add(LiesPosition(z));

            // Taken last so that every read made above, including the value-discarding ones, has
            // already gone through the access object.
            rechnung.NichtAusgewertet = zugriff.NichtGelesen();
            rechnung.LeserHinweise.AddRange(zugriff.Meldungen);
            return rechnung;
        }

        /// <summary>
        /// Returns null both when the element is missing and when its text is not a plain date.
        /// Only the second case adds a message.
        /// </summary>
        private DateOnly? Datum(XElement? basis, string pfad)
        {
            string? roh = zugriff.Text(basis, pfad);
            if (roh == null) return null;
            // Manche Erzeugnisse mengen eine Zeitzone an ('2025-02-25+01:00'); das Datum bleibt.
            string ohneZeitzone = OhneZeitzone(roh);
            // The format is exact and culture-independent. A value with single-digit parts, or
            // with a time such as "T10:00" after the date, fails and is reported. OhneZeitzone
            // strips only a trailing "Z" or a ±hh:mm offset after the first ten characters.
            if (DateOnly.TryParseExact(ohneZeitzone, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var wert))
                return wert;
            // The raw text, including any offset, is quoted in the message.
            zugriff.Meldungen.Add("Datum im unbekannten Format: " + roh);
            return null;
        }

        /// <summary>Schneidet eine angehängte Zeitzone ab; die Ziffern bleiben.</summary>
        private static string OhneZeitzone(string roh) =>
            roh.Length > 10 && roh[4] == '-' && roh[7] == '-' && roh[10..] is "Z" or ['+' or '-', _, _, ':', _, _]
                ? roh[..10]
                : roh;

        /// <summary>
        /// A missing or non-numeric amount becomes 0, unlike the nullable Dezimal reads used for
        /// optional values.
        /// </summary>
        private decimal Betrag(XElement? basis, string pfad) => zugriff.Dezimal(basis, pfad) ?? 0;

        /// <summary>
        /// Adds a document note under a topic, skipping null, empty and whitespace-only values.
        /// </summary>
        private static void Notiz(Rechnung r, string thema, string? wert)
        {
            if (!string.IsNullOrWhiteSpace(wert)) r.Hinweise.Add(new Hinweistext(wert, thema));
        }

        /// <summary>
        /// Adds a name/value entry to a line's additional data, skipping null, empty and
        /// whitespace-only values.
        /// </summary>
        private static void Zusatz(Position p, string name, string? wert)
        {
            if (!string.IsNullOrWhiteSpace(wert)) p.Zusatzangaben.Add(new Merkmal(name, wert));
        }

        /// <summary>Eine Kennung als Wert, ergänzt um ihr Schema, wo das Dokument es angibt.</summary>
        private static string? KennungKurz(XElement kennung)
        {
            // Both parts are trimmed, and blanks count as missing. For example, value "12345" with
            // schemeID "ABC" gives "12345 (ABC)". Without a scheme, only "12345" is returned. A
            // blank value gives null whatever the scheme.
            string? wert = Leer(kennung.Value);
            string? schema = Leer(kennung.Attribute("schemeID")?.Value);
            return wert is null ? null : schema is null ? wert : $"{wert} ({schema})";
        }

        /// <summary>Ein Betrag mit seiner Währung; 'TaxCurrencyCode' macht die Währung je Betrag erforderlich.</summary>
        private string BetragMitWaehrung(decimal wert, XElement? betrag)
        {
            // A currencyID on the amount element itself wins. If it is absent or blank, the
            // document currency stored in the field is used.
            string waehrung = Leer(betrag?.Attribute("currencyID")?.Value) ?? this.waehrung;
            return Format.Betrag(wert, waehrung);
        }

        private string? BetragText(XElement? basis, string pfad)
        {
            var betrag = zugriff.Element(basis, pfad);
            // Yields null when the element is missing or its value is not numeric, so callers can
            // drop the text entirely.
            return betrag != null && zugriff.Dezimal(basis, pfad) is { } wert ? BetragMitWaehrung(wert, betrag) : null;
        }

        // ------------------------------------------------------------------ Anhänge

        /// <summary>Ein Verweis auf ein weiteres Dokument, auch beigefügt; Dokumentart nach UNECE 1001.</summary>
        private Anhang LiesAnhang(XElement d)
        {
            // Attachment data comes from the reference's ID, description, document type, UUID,
            // verification data and the embedded or external content.
            var kennung = zugriff.Text(d, "cbc:ID");
            var beschreibung = zugriff.Text(d, "cbc:DocumentDescription");
            // The free-text document type is preferred over the type code.
            var art = zugriff.Text(d, "cbc:DocumentType") ?? zugriff.Text(d, "cbc:DocumentTypeCode");
            var uuid = zugriff.Text(d, "cbc:UUID");
            DateOnly? geprueft = Datum(d, "cac:ResultOfVerification/cbc:ValidationDate");
            var pruefZeit = zugriff.Text(d, "cac:ResultOfVerification/cbc:ValidationTime");
            // Collects the extra parts that are appended to the description. Null entries are
            // filtered out before joining.
            string?[] teile = [art, uuid is null ? null : "UUID " + uuid];
            // The verification part is added when either a date or a time exists. It includes only
            // the parts that are present.
            if (geprueft is not null || pruefZeit is not null)
                teile = [.. teile, "Geprüft am " +
                    string.Join(' ', new string?[] { geprueft is { } t ? Format.Datum(t) : null, pruefZeit }.Where(t => t != null))];
            // For example, description "Nachweis", type "Bericht" and UUID "u1" give "Nachweis ·
            // Bericht · UUID u1". Without a description, only the extras are joined.
            var zusatz = teile.Where(t => t != null).ToList();
            if (zusatz.Count > 0)
                beschreibung = string.Join(" · ", beschreibung is null ? zusatz : zusatz.Prepend(beschreibung));

            // The content can be embedded as binary data or referenced by URI; both are read and
            // both are passed on.
            var binaer = zugriff.Element(d, "cac:Attachment/cbc:EmbeddedDocumentBinaryObject");
            var adresse = zugriff.Text(d, "cac:Attachment/cac:ExternalReference/cbc:URI");
            // The embedded object is handed to Markiere with true. Its content is decoded here
            // rather than read through Text.
            zugriff.Markiere(binaer, true);

            byte[] inhalt = [];
            string? mime = null, dateiname = null;
            if (binaer != null)
            {
                // Both attributes are trimmed, and blank values count as absent.
                mime = Leer(binaer.Attribute("mimeCode")?.Value);
                dateiname = Leer(binaer.Attribute("filename")?.Value);
                // Das Erzeugnis darf diesen Anhang mit Zeilenumbrüchen und Einrückung führen.
                var base64 = new StringBuilder(binaer.Value.Length);
                // All whitespace is removed before decoding, so line breaks and indentation inside
                // the element do not break the Base64 parse.
                foreach (char zeichen in binaer.Value)
                    if (!char.IsWhiteSpace(zeichen)) base64.Append(zeichen);
                // An element that is empty or contains only whitespace leaves the content as an
                // empty array and adds no message.
                if (base64.Length > 0)
                {
                    // If decoding fails, a message is recorded and the content stays the empty
                    // array. The attachment is still returned.
                    try { inhalt = Convert.FromBase64String(base64.ToString()); }
                    catch (FormatException)
                    {
                        // The message names the file by its filename, falling back to the
                        // reference ID.
                        zugriff.Meldungen.Add("Eingebettetes Dokument „" + (dateiname ?? kennung) + "“ ist nicht gültig Base64-kodiert.");
                    }
                }
            }
            // Ein Dateiname ist vorgeschrieben; ohne ihn wird die Kennung benutzt.
            return new Anhang(dateiname ?? kennung ?? "Anhang", mime, beschreibung, inhalt, adresse) { Kennung = kennung };
        }

        /// <summary>
        /// Normalises optional text: it trims the value and maps null, empty or whitespace-only
        /// input to null.
        /// </summary>
        private static string? Leer(string? s)
        {
            string? wert = s?.Trim();
            return string.IsNullOrEmpty(wert) ? null : wert;
        }

        // ----------------------------------------------------------------- Beteiligte

        private Partei LiesPartei(XElement? p, Action<string>? glaeubigerId)
        {
            // A missing party element yields an empty Partei rather than null, so the Verkaeufer
            // and Kaeufer properties are always set.
            var partei = new Partei();
            if (p == null) return partei;

            // Die elektronische Adresse mit dem Schema, das ihr Verfahren angibt; in UBL die 'EndpointID'.
            partei.ElektronischeAdresse = zugriff.Text(p, "cbc:EndpointID");
            // The scheme is read from the same element's attribute through the "/@" path form.
            partei.ElektronischeAdresseSchema = zugriff.Text(p, "cbc:EndpointID/@schemeID");

            foreach (var k in zugriff.Elemente(p, "cac:PartyIdentification/cbc:ID"))
            {
                // Identifiers whose value is blank are skipped entirely.
                if (Leer(k.Value) is not { } nummer) continue;
                string? schema = Leer(k.Attribute("schemeID")?.Value);
                // A SEPA-labelled identifier goes to the callback only when one was given; the
                // match on the scheme ignores case. Without a callback, it is stored like any
                // other identifier.
                if (glaeubigerId != null && string.Equals(schema, "SEPA", StringComparison.OrdinalIgnoreCase))
                    glaeubigerId(nummer);
                else partei.Kennungen.Add(new Kennung(nummer, schema));
            }
            // Der Branchencode steht vor dem Klartext, der ihn beschriftet.
            foreach (var code in zugriff.Elemente(p, "cbc:IndustryClassificationCode"))
            {
                // For example, code "A1" with name "Handel" becomes "A1 – Handel", with scheme
                // "Branchencode". A blank code adds nothing.
                string? text = Leer(code.Attribute("name")?.Value);
                if (Leer(code.Value) is { } c) partei.Kennungen.Add(new Kennung(text is null ? c : c + " – " + text, "Branchencode"));
            }
            // 'AdditionalAccountID' steht am Geschäftspartner, nicht an der Partei.
            if (p.Parent is { } geschaeftspartner && geschaeftspartner.Name.LocalName.EndsWith("Party", StringComparison.Ordinal)
                && zugriff.Text(geschaeftspartner, "cbc:AdditionalAccountID") is { } konto)
                partei.Kennungen.Add(new Kennung(konto, "Zusätzliche Konto-ID"));
            // The AdditionalAccountID check above applies only when p sits inside a wrapper whose
            // local name ends in "Party", such as AccountingSupplierParty. PayeeParty and
            // TaxRepresentativeParty are passed in directly, so their parent is the root and
            // nothing is added for them.
            partei.Handelsname = zugriff.Text(p, "cac:PartyName/cbc:Name");
            partei.Anschrift = LiesAnschrift(zugriff.Element(p, "cac:PostalAddress"));

            // An entry without a CompanyID is skipped. The first VAT entry (matched ignoring case)
            // fills UStIdNr. The first entry with any other scheme, or none, fills Steuernummer.
            // Later entries of the same kind are ignored.
            foreach (var st in zugriff.Elemente(p, "cac:PartyTaxScheme"))
            {
                var nummer = zugriff.Text(st, "cbc:CompanyID");
                var art = zugriff.Text(st, "cac:TaxScheme/cbc:ID");
                if (nummer == null) continue;
                if (string.Equals(art, "VAT", StringComparison.OrdinalIgnoreCase)) partei.UStIdNr ??= nummer;
                else partei.Steuernummer ??= nummer;
            }

            var recht = zugriff.Element(p, "cac:PartyLegalEntity");
            // The legal entity element may be absent. Its three values are read from the same
            // variable either way.
            partei.Name = zugriff.Text(recht, "cbc:RegistrationName");
            partei.Registernummer = zugriff.Text(recht, "cbc:CompanyID");
            partei.Rechtsform = zugriff.Text(recht, "cbc:CompanyLegalForm");
            // The registration address is used only when no postal address could be built.
            var eintragung = LiesAnschrift(zugriff.Element(recht, "cac:RegistrationAddress"));
            partei.Anschrift ??= eintragung;
            // If there is no registered legal name, the trading name is used, so Name is null only
            // when both are missing.
            partei.Name ??= partei.Handelsname;

            // Name, phone and e-mail come from one Contact element.
            if (zugriff.Element(p, "cac:Contact") is { } k2)
            {
                var kontakt = new Kontakt { Name = zugriff.Text(k2, "cbc:Name"), Telefon = zugriff.Text(k2, "cbc:Telephone"), Email = zugriff.Text(k2, "cbc:ElectronicMail") };
                // A contact with none of its values set is dropped, leaving Kontakt unchanged.
                if (!kontakt.IstLeer) partei.Kontakt = kontakt;
            }
            return partei;
        }

        private Anschrift? LiesAnschrift(XElement? a)
        {
            // Returns null for a missing address element.
            if (a == null) return null;
            // All AddressLine entries are gathered and joined with line breaks into the third
            // address line.
            var zeilen = zugriff.Texte(a, "cac:AddressLine/cbc:Line");
            // Region combines the subdivision name and code. "Bayern" with "BY" gives "Bayern
            // (BY)"; equal values appear once; if only one is present, that one is used.
            var anschrift = new Anschrift
            {
                Zeile1 = zugriff.Text(a, "cbc:StreetName"), Zeile2 = zugriff.Text(a, "cbc:AdditionalStreetName"),
                Zeile3 = zeilen.Count > 0 ? string.Join('\n', zeilen) : null,
                Ort = zugriff.Text(a, "cbc:CityName"), Plz = zugriff.Text(a, "cbc:PostalZone"),
                Region = Region(zugriff.Text(a, "cbc:CountrySubentity"), zugriff.Text(a, "cbc:CountrySubentityCode")),
                Land = zugriff.Text(a, "cac:Country/cbc:IdentificationCode"),
            };
            // An address whose fields are all unset counts as missing, so callers such as
            // LiesPartei can fall back with ??=.
            return anschrift.IstLeer ? null : anschrift;
        }

        /// <summary>Die Bezeichnung und die Kennung des Landesteils, soweit sie sich unterscheiden.</summary>
        private static string? Region(string? name, string? code) =>
            name is null ? code : code is null || code == name ? name : name + " (" + code + ")";

        // ------------------------------------------------------------------ Lieferung

        private void LiesLieferung(Rechnung r)
        {
            // Without a Delivery element, nothing is set, not even Lieferdatum.
            var lieferung = zugriff.Element(Wurzel, "cac:Delivery");
            if (lieferung == null) return;
            // Shipment, consignment and delivery-term identifiers become notes because the model
            // has no fields for them.
            Notiz(r, "Sendungsnummer", zugriff.Text(lieferung, "cac:Shipment/cbc:ID"));
            Notiz(r, "Frachtsendung", zugriff.Text(lieferung, "cac:Shipment/cac:Consignment/cbc:ID"));
            Notiz(r, "Lieferbedingungen", zugriff.Text(lieferung, "cac:Shipment/cac:Consignment/cac:DeliveryTerms/cbc:ID"));

            // Frachtzu- und -abschläge; ohne 'ChargeIndicator' mit 'false' gilt ein Zuschlag.
            foreach (var f in zugriff.Elemente(lieferung, "cac:Shipment/cac:FreightAllowanceCharge"))
            {
                // Any value other than "false" (ignoring case), or a missing indicator, counts as
                // a charge.
                bool zuschlag = !string.Equals(zugriff.Text(f, "cbc:ChargeIndicator"), "false", StringComparison.OrdinalIgnoreCase);
                var grund = zugriff.Text(f, "cbc:AllowanceChargeReason");
                // The reason and the formatted amount are joined with ": ". If both are missing,
                // the empty result is dropped by Notiz.
                Notiz(r, zuschlag ? "Fracht (Zuschlag)" : "Fracht (Abschlag)", string.Join(": ",
                    new[] { grund, BetragText(f, "cbc:Amount") }.Where(t => t != null)));
            }

            // Lieferempfänger und -stelle sind in UBL voneinander unabhängig besetzbar.
            foreach (var k in zugriff.Elemente(lieferung, "cac:DeliveryParty/cac:PartyIdentification/cbc:ID"))
                Notiz(r, "Kennung des Lieferempfängers", KennungKurz(k));
            // The registration number of the delivery party is likewise kept only as a note.
            Notiz(r, "Registernummer des Lieferempfängers",
                zugriff.Text(lieferung, "cac:DeliveryParty/cac:PartyLegalEntity/cbc:CompanyID"));

            // The delivery location's ID and scheme become a Kennung further down; the address
            // goes into the Lieferung object as a separate field.
            var datum = Datum(lieferung, "cbc:ActualDeliveryDate");
            var ort = zugriff.Text(lieferung, "cac:DeliveryLocation/cbc:ID");
            string? ortschema = zugriff.Text(lieferung, "cac:DeliveryLocation/cbc:ID/@schemeID");
            var anschrift = LiesAnschrift(zugriff.Element(lieferung, "cac:DeliveryLocation/cac:Address"));
            var name = zugriff.Text(lieferung, "cac:DeliveryParty/cac:PartyName/cbc:Name");
            // The delivery date is stored on the invoice even when no Lieferung object is created
            // below.
            r.Lieferdatum = datum;
            // A Lieferung object is created only if at least one of date, location, address or
            // name is present.
            if (datum == null && ort == null && anschrift == null && name == null) return;
            r.Lieferung = new Lieferung
            {
                Datum = datum,
                Ort = ort == null ? null : new Kennung(ort, ortschema),
                Anschrift = anschrift, Name = name,
            };
        }

        // -------------------------------------------------------------------- Zahlung

        private void LiesZahlung(Rechnung r, string? glaeubiger)
        {
            // Fills the payment object that Rechnung already holds instead of creating a new one.
            var z = r.Zahlung;
            // The creditor identifier comes from the SEPA-labelled party identifiers collected in
            // Lies; it may be null.
            z.GlaeubigerId = glaeubiger;
            foreach (var m in zugriff.Elemente(Wurzel, "cac:PaymentMeans"))
            {
                string? artCode = zugriff.Text(m, "cbc:PaymentMeansCode");
                string? artText = zugriff.Text(m, "cbc:PaymentMeansCode/@name");
                string? verwendungszweck = zugriff.Text(m, "cbc:PaymentID");
                // With several PaymentMeans, each value comes from the first element that has it.
                // If the first has a code but no PaymentID and the second has a PaymentID, the
                // code comes from the first and the PaymentID from the second.
                z.ArtCode ??= artCode;
                z.ArtText ??= artText;
                z.Verwendungszweck ??= verwendungszweck;
                // Every PaymentMeans ID produces its own note.
                Notiz(r, "Kennung der Zahlungsanweisung", zugriff.Text(m, "cbc:ID"));

                foreach (var konto in zugriff.Elemente(m, "cac:PayeeFinancialAccount"))
                {
                    // Accounts from all PaymentMeans are collected. An account without an ID is
                    // skipped.
                    if (zugriff.Text(konto, "cbc:ID") is not { } iban) continue;
                    z.Konten.Add(new Bankkonto(iban, zugriff.Text(konto, "cbc:Name"),
                        zugriff.Text(konto, "cac:FinancialInstitutionBranch/cbc:ID")));
                }
                // The card data of the first PaymentMeans that has it is kept; later cards fill
                // only values still missing.
                if (zugriff.Element(m, "cac:CardAccount") is { } karte)
                {
                    string? nummer = zugriff.Text(karte, "cbc:PrimaryAccountNumberID");
                    string? inhaber = zugriff.Text(karte, "cbc:HolderName");
                    zugriff.Text(karte, "cbc:NetworkID");    // Die Art der Karte; im Modell nicht benötigt.
                    // As with the payment type, the first card data found is kept; ??= leaves
                    // earlier values in place.
                    z.KartenNummer ??= nummer;
                    z.KartenInhaber ??= inhaber;
                }
                // The mandate reference and the debited account are kept the same first-wins way.
                if (zugriff.Element(m, "cac:PaymentMandate") is { } mandat)
                {
                    string? mandatnr = zugriff.Text(mandat, "cbc:ID");
                    string? konto = zugriff.Text(mandat, "cac:PayerFinancialAccount/cbc:ID");
                    // A later mandate replaces neither value once it has been set.
                    z.Mandat ??= mandatnr;
                    z.Lastschriftkonto ??= konto;
                }
            }
            // Mehrere Zahlungsbedingungen werden zu einem Klartext zusammengefügt.
            var bedingungen = zugriff.Elemente(Wurzel, "cac:PaymentTerms").SelectMany(t => zugriff.Texte(t, "cbc:Note")).ToList();
            // Bedingungen is left unchanged when there are no notes.
            if (bedingungen.Count > 0) z.Bedingungen = string.Join("\n", bedingungen);
        }

        /// <summary>
        /// Used for document-level entries (with tax category) and for line entries (without).
        /// </summary>
        private ZuAbschlag LiesZuAbschlag(XElement a, bool mitSteuer)
        {
            // Percentage and base amount stay nullable. The amount defaults to 0 through Betrag.
            var z = new ZuAbschlag
            {
                IstZuschlag = string.Equals(zugriff.Text(a, "cbc:ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase),
                GrundCode = zugriff.Text(a, "cbc:AllowanceChargeReasonCode"),
                Grund = zugriff.Text(a, "cbc:AllowanceChargeReason"),
                Prozent = zugriff.Dezimal(a, "cbc:MultiplierFactorNumeric"),
                Betrag = Betrag(a, "cbc:Amount"),
                Basis = zugriff.Dezimal(a, "cbc:BaseAmount"),
            };
            // Lines pass false, so their allowances and charges carry no tax category or rate.
            if (mitSteuer)
            {
                var steuer = zugriff.Element(a, "cac:TaxCategory");
                z.SteuerKategorie = zugriff.Text(steuer, "cbc:ID");
                z.SteuerSatz = zugriff.Dezimal(steuer, "cbc:Percent");
                // The tax scheme values are read, but their values are discarded.
                zugriff.Text(steuer, "cac:TaxScheme/cbc:ID");
                zugriff.Text(steuer, "cac:TaxScheme/cbc:TaxTypeCode");
            }
            return z;
        }

        // --------------------------------------------------------------------- Steuern

        private void LiesSteuern(Rechnung r)
        {
            // Each TaxTotal is treated as either document currency or tax currency, decided by the
            // currencyID on its TaxAmount.
            foreach (var steuer in zugriff.Elemente(Wurzel, "cac:TaxTotal"))
            {
                var gesamt = zugriff.Dezimal(steuer, "cbc:TaxAmount");
                string? waehrung = zugriff.Text(steuer, "cbc:TaxAmount/@currencyID");
                // A TaxAmount without a currencyID, or with one equal to the document currency
                // (ignoring case), counts as document currency.
                bool inSteuerwaehrung = waehrung != null && !string.Equals(waehrung, r.Waehrung, StringComparison.OrdinalIgnoreCase);
                if (gesamt is { } g)
                {
                    // The first total of each kind wins; a later TaxTotal of the same kind leaves
                    // it unchanged.
                    if (inSteuerwaehrung) r.Summen.SteuerInSteuerwaehrung ??= g;
                    else r.Summen.Steuer ??= g;
                }
                // 'TaxIncludedIndicator' bezeichnet einen Wahrheitswert; nur seine Ausnahme ist Klartext wert.
                if (string.Equals(zugriff.Text(steuer, "cbc:TaxIncludedIndicator"), "true", StringComparison.OrdinalIgnoreCase))
                    Notiz(r, "Steuer enthalten", "Die Beträge enthalten die Steuer.");
                // Die Steuer in der Steuerwährung setzt sich aus ihren Kategorien zusammen; ihre Beträge
                // hängen an keinem anderen Verzeichnis und liegen als Text vor.
                var anteile = new List<string>();
                // In document currency, each subtotal becomes a Steuerzeile. In tax currency, each
                // becomes one text part, and all parts go into a single note.
                foreach (var aufteilung in zugriff.Elemente(steuer, "cac:TaxSubtotal"))
                {
                    var kategorie = zugriff.Element(aufteilung, "cac:TaxCategory");
                    // Subtotals in the tax currency produce no Steuerzeile, so the model's tax
                    // lines hold only document-currency figures.
                    if (inSteuerwaehrung)
                    {
                        decimal? prozent = zugriff.Dezimal(kategorie, "cbc:Percent");
                        zugriff.Text(kategorie, "cac:TaxScheme/cbc:ID");
                        // Category label, formatted rate and formatted amount are joined with
                        // spaces; missing parts are dropped.
                        anteile.Add(string.Join(' ', new[]
                        {
                            Codes.Steuerkategorie(zugriff.Text(kategorie, "cbc:ID") ?? "S"),
                            prozent is { } v ? Format.Prozent(v) : null,
                            BetragText(aufteilung, "cbc:TaxAmount"),
                        }.Where(t => t != null)));
                        continue;
                    }
                    // Tax type falls back from TaxScheme/ID to TaxTypeCode. A missing category
                    // defaults to "S", and missing amounts default to 0.
                    r.Steuern.Add(new Steuerzeile
                    {
                        Steuerart = zugriff.Text(kategorie, "cac:TaxScheme/cbc:ID") ?? zugriff.Text(kategorie, "cac:TaxScheme/cbc:TaxTypeCode"),
                        Kategorie = zugriff.Text(kategorie, "cbc:ID") ?? "S",
                        Satz = zugriff.Dezimal(kategorie, "cbc:Percent"),
                        Basis = Betrag(aufteilung, "cbc:TaxableAmount"),
                        Betrag = Betrag(aufteilung, "cbc:TaxAmount"),
                        BefreiungsCode = zugriff.Text(kategorie, "cbc:TaxExemptionReasonCode"),
                        Befreiungsgrund = zugriff.Text(kategorie, "cbc:TaxExemptionReason"),
                    });
                }
                // The note's topic names the currency taken from the TaxAmount attribute, and the
                // parts are joined with "; ".
                if (anteile.Count > 0)
                    Notiz(r, "Steuer je Kategorie in " + waehrung, string.Join("; ", anteile));
            }
        }

        /// <summary>
        /// The totals stay nullable, so an absent total can be told apart from one stated as zero.
        /// </summary>
        private void LiesSummen(Rechnung r)
        {
            var s = zugriff.Element(Wurzel, "cac:LegalMonetaryTotal");
            r.Summen.Positionen = zugriff.Dezimal(s, "cbc:LineExtensionAmount");
            r.Summen.Netto = zugriff.Dezimal(s, "cbc:TaxExclusiveAmount");
            r.Summen.Brutto = zugriff.Dezimal(s, "cbc:TaxInclusiveAmount");
            r.Summen.Abschlaege = zugriff.Dezimal(s, "cbc:AllowanceTotalAmount");
            r.Summen.Zuschlaege = zugriff.Dezimal(s, "cbc:ChargeTotalAmount");
            r.Summen.Vorauszahlung = zugriff.Dezimal(s, "cbc:PrepaidAmount");
            r.Summen.Rundung = zugriff.Dezimal(s, "cbc:PayableRoundingAmount");
            r.Summen.Zahlbetrag = zugriff.Dezimal(s, "cbc:PayableAmount");
            // Each PrepaidPayment becomes a Drittzahlung when its paid amount can be read as a
            // number.
            foreach (var v in zugriff.Elemente(Wurzel, "cac:PrepaidPayment"))
            {
                // Entries without a numeric PaidAmount are skipped.
                if (zugriff.Dezimal(v, "cbc:PaidAmount") is not { } b) continue;
                var eingegangen = Datum(v, "cbc:ReceivedDate");
                var bezahlt = Datum(v, "cbc:PaidDate");
                var bezahltZeit = zugriff.Text(v, "cbc:PaidTime");
                // The instruction ID, the received date and the paid date/time are joined with ",
                // ". Paid date and paid time share one "bezahlt am" part and are joined with a
                // space.
                string? text = string.Join(", ", new[]
                {
                    zugriff.Text(v, "cbc:InstructionID"),
                    eingegangen is { } t ? "eingegangen am " + Format.Datum(t) : null,
                    (bezahlt != null || bezahltZeit != null) ? "bezahlt am " + string.Join(' ', new[] { bezahlt is { } bz ? Format.Datum(bz) : null, bezahltZeit }.Where(t => t != null)) : null,
                }.Where(t => t != null));
                // If none of the three parts is present, the description is null rather than an
                // empty string.
                r.Drittzahlungen.Add(new Drittzahlung(zugriff.Text(v, "cbc:ID"), b, text.Length == 0 ? null : text));
            }
        }

        // ----------------------------------------------------------------- Positionen

        private Position LiesPosition(XElement l)
        {
            // Builds one line, and is also called for every sub-line. A missing ID becomes an
            // empty string.
            var p = new Position
            {
                Id = zugriff.Text(l, "cbc:ID") ?? "",
                Notiz = zugriff.Text(l, "cbc:Note"),
                Betrag = Betrag(l, "cbc:LineExtensionAmount"),
                Kontierung = zugriff.Text(l, "cbc:AccountingCost"),
                Bestellposition = zugriff.Text(l, "cac:OrderLineReference/cbc:LineID"),
            };
            // The quantity element name depends on the document type. Its unitCode attribute gives
            // the unit.
            string mengenname = gutschrift ? "cbc:CreditedQuantity" : "cbc:InvoicedQuantity";
            // A missing or non-numeric quantity becomes 0.
            p.Menge = Betrag(l, mengenname);
            p.Einheit = zugriff.Text(l, mengenname + "/@unitCode");

            // The line period is read the same way as the document period and may be absent.
            var zeitraum = zugriff.Element(l, "cac:InvoicePeriod");
            p.ZeitraumVon = Datum(zeitraum, "cbc:StartDate");
            p.ZeitraumBis = Datum(zeitraum, "cbc:EndDate");

            // Verweise auf Bestellung und Lieferschein werden als Zusatzangaben geführt.
            Zusatz(p, "Bestellung", zugriff.Text(l, "cac:OrderLineReference/cac:OrderReference/cbc:ID"));
            // Despatch line and despatch document references are kept only as additional data.
            Zusatz(p, "Lieferscheinposition", zugriff.Text(l, "cac:DespatchLineReference/cbc:LineID"));
            Zusatz(p, "Lieferschein", zugriff.Text(l, "cac:DespatchLineReference/cac:DocumentReference/cbc:ID"));

            // Die Objektkennung steht wiederholbar an der Position.
            foreach (var verweis in zugriff.Elemente(l, "cac:DocumentReference"))
            {
                string? art = zugriff.Text(verweis, "cbc:DocumentTypeCode");
                // The first reference of type "130" becomes the line's object identifier. Every
                // other reference with an ID is added as "Dokumentreferenz", with its type
                // appended in parentheses when present.
                if (art == "130")
                    p.Objektkennung ??= new Kennung(zugriff.Text(verweis, "cbc:ID") ?? "", zugriff.Text(verweis, "cbc:ID/@schemeID"));
                else if (zugriff.Element(verweis, "cbc:ID") is { } vk)
                    Zusatz(p, "Dokumentreferenz", KennungKurz(vk) + (art == null ? "" : " (Typ " + art + ")"));
            }

            // Zu- und Abschlaege je Position stehen vor den Artikelinformationen.
            foreach (var ab in zugriff.Elemente(l, "cac:AllowanceCharge"))
                p.ZuAbschlaege.Add(LiesZuAbschlag(ab, mitSteuer: false));

            // The remaining item, classification and tax data all come from the single Item
            // element.
            var artikel = zugriff.Element(l, "cac:Item");
            p.Beschreibung = zugriff.Text(artikel, "cbc:Description");
            p.Bezeichnung = zugriff.Text(artikel, "cbc:Name");
            p.ArtikelnrKaeufer = zugriff.Text(artikel, "cac:BuyersItemIdentification/cbc:ID");
            p.ArtikelnrVerkaeufer = zugriff.Text(artikel, "cac:SellersItemIdentification/cbc:ID");
            // The standard item identifier is stored with its scheme attribute, when the ID is
            // present.
            if (zugriff.Text(artikel, "cac:StandardItemIdentification/cbc:ID") is { } gln)
                p.Standardkennung = new Kennung(gln, zugriff.Text(artikel, "cac:StandardItemIdentification/cbc:ID/@schemeID"));
            p.Herkunftsland = zugriff.Text(artikel, "cac:OriginCountry/cbc:IdentificationCode");
            // Der Code wird mit seiner Liste gekennzeichnet.
            foreach (var kl in zugriff.Elemente(artikel, "cac:CommodityClassification/cbc:ItemClassificationCode"))
                if (Leer(kl.Value) is { } code) p.Klassifizierungen.Add(new Kennung(code, Leer(kl.Attribute("listID")?.Value)));
            foreach (var kl in zugriff.Elemente(artikel, "cac:CommodityClassification/cbc:CommodityCode"))
                if (Leer(kl.Value) is { } code) p.Klassifizierungen.Add(new Kennung(code, "Warencode"));
            foreach (var kl in zugriff.Elemente(artikel, "cac:CommodityClassification/cbc:NatureCode"))
                if (Leer(kl.Value) is { } code) p.Klassifizierungen.Add(new Kennung(code, "Nature Code"));

            // Weitere Artikelkennungen und Dokumentreferenzen der Position.
            foreach (var k in zugriff.Elemente(artikel, "cac:AdditionalItemIdentification/cbc:ID"))
                Zusatz(p, Leer(k.Attribute("schemeName")?.Value) ?? "Weitere Artikelkennung", Leer(k.Value));
            // Specification references are labelled with their type code when present. The ID is
            // formatted with its scheme.
            foreach (var d in zugriff.Elemente(artikel, "cac:ItemSpecificationDocumentReference"))
            {
                string? art = zugriff.Text(d, "cbc:DocumentTypeCode");
                Zusatz(p, "Spezifikation" + (art == null ? "" : " (Typ " + art + ")"),
                    zugriff.Element(d, "cbc:ID") is { } k ? KennungKurz(k) : null);
            }
            Zusatz(p, "Chargennummer", zugriff.Text(artikel, "cac:ItemInstance/cac:LotIdentification/cbc:LotNumberID"));
            // The expiry date is parsed like every other date and stored formatted as text.
            Zusatz(p, "Verfallsdatum", Datum(artikel, "cac:ItemInstance/cac:LotIdentification/cbc:ExpiryDate") is { } haltbar ? Format.Datum(haltbar) : null);
            Zusatz(p, "Zusatzinformation", zugriff.Text(artikel, "cbc:AdditionalInformation"));

            var steuer = zugriff.Element(artikel, "cac:ClassifiedTaxCategory");
            // A missing category defaults to "S", as in the document-level tax lines.
            p.SteuerKategorie = zugriff.Text(steuer, "cbc:ID") ?? "S";
            p.SteuerSatz = zugriff.Dezimal(steuer, "cbc:Percent");
            zugriff.Text(steuer, "cac:TaxScheme/cbc:ID"); // Das Steuerschema; im Modell nicht benötigt.
            Zusatz(p, "Steuerbezeichnung", zugriff.Text(steuer, "cbc:Name"));
            // Exemption code and reason are joined with a space. If neither exists, the empty
            // string becomes null and nothing is added.
            string grund = string.Join(' ', new[] { zugriff.Text(steuer, "cbc:TaxExemptionReasonCode"), zugriff.Text(steuer, "cbc:TaxExemptionReason") }.Where(t => t != null));
            Zusatz(p, "Steuerbefreiung", grund.Length == 0 ? null : grund);
            // Weitere Steuerkategorien der Position werden als Zusatzangabe geführt.
            foreach (var zusaetzlich in zugriff.Elemente(artikel, "cac:ClassifiedTaxCategory").Skip(1))
            {
                decimal? prozent = zugriff.Dezimal(zusaetzlich, "cbc:Percent");
                Zusatz(p, "Weitere Steuer", string.Join(' ', new[]
                {
                    zugriff.Text(zusaetzlich, "cbc:ID"),
                    prozent is { } v ? Format.Prozent(v) : null,
                    zugriff.Text(zusaetzlich, "cac:TaxScheme/cbc:ID") is { } schema ? "(" + Codes.Steuerart(schema) + ")" : null,
                }.Where(t => t != null)));
            }

            foreach (var eigen in zugriff.Elemente(artikel, "cac:AdditionalItemProperty"))
            {
                string? name = zugriff.Text(eigen, "cbc:Name"), wert = zugriff.Text(eigen, "cbc:Value");
                // A property is kept if it has a name or a value. The missing side becomes an
                // empty string.
                if (name != null || wert != null) p.Merkmale.Add(new Merkmal(name ?? "", wert ?? ""));
            }

            var preis = zugriff.Element(l, "cac:Price");
            // A missing price becomes 0. The base quantity stays nullable, together with its unit.
            p.Preis = Betrag(preis, "cbc:PriceAmount");
            p.Basismenge = zugriff.Dezimal(preis, "cbc:BaseQuantity");
            p.BasismengeEinheit = zugriff.Text(preis, "cbc:BaseQuantity/@unitCode");
            // Der Nachlass am Preis mit dem Bruttopreis als Basis; der Zuschlagsschalter wird nur gelesen.
            if (zugriff.Element(preis, "cac:AllowanceCharge") is { } posten)
            {
                zugriff.Text(posten, "cbc:ChargeIndicator");
                // The discount amount and its base amount are taken directly; the indicator read
                // above does not affect them.
                p.Preisnachlass = zugriff.Dezimal(posten, "cbc:Amount");
                p.Bruttopreis = zugriff.Dezimal(posten, "cbc:BaseAmount");
            }

            // Die Steuerangaben der Position bleiben Zusatzangaben in Textform.
            foreach (var summe in zugriff.Elemente(l, "cac:TaxTotal"))
            {
                // Line-level tax totals are not summed into the model. Each is stored as formatted
                // text.
                Zusatz(p, "Steuerbetrag der Position", BetragText(summe, "cbc:TaxAmount"));
                foreach (var aufteilung in zugriff.Elemente(summe, "cac:TaxSubtotal"))
                {
                    var kategorie = zugriff.Element(aufteilung, "cac:TaxCategory");
                    decimal? prozent = zugriff.Dezimal(kategorie, "cbc:Percent");
                    // The base unit measure contributes its value and unit. If the unit is
                    // missing, the trailing space is trimmed.
                    var bezug = zugriff.Element(aufteilung, "cbc:BaseUnitMeasure");
                    // The parts are joined with ", ", and empty ones are dropped. An entry might
                    // read like "S 19 % VAT, Bemessung …, Steuer …", with the amounts formatted
                    // through BetragText.
                    Zusatz(p, "Steueraufschlüsselung der Position", string.Join(", ", new[]
                    {
                        string.Join(' ', new[] { zugriff.Text(kategorie, "cbc:ID"), prozent is { } v ? Format.Prozent(v) : null, zugriff.Text(kategorie, "cac:TaxScheme/cbc:ID") }.Where(t => t != null)),
                        BetragText(aufteilung, "cbc:TaxableAmount") is { } bem ? "Bemessung " + bem : null,
                        BetragText(aufteilung, "cbc:TaxAmount") is { } st ? "Steuer " + st : null,
                        BetragText(aufteilung, "cbc:PerUnitAmount") is { } je ? "je Einheit " + je : null,
                        bezug == null ? null : ("Bezugsmenge " + Leer(bezug.Value) + " " + Leer(bezug.Attribute("unitCode")?.Value)).TrimEnd(),
                        zugriff.Text(kategorie, "cbc:TaxExemptionReason"),
                    }.Where(t => !string.IsNullOrEmpty(t))));
                }
            }
            // The price extension's amount and tax amount are kept as formatted text only.
            var preiserweiterung = zugriff.Element(l, "cac:ItemPriceExtension");
            Zusatz(p, "Positionssumme (Preiserweiterung)", BetragText(preiserweiterung, "cbc:Amount"));
            Zusatz(p, "Steuerbetrag (Preiserweiterung)", BetragText(preiserweiterung, "cac:TaxTotal/cbc:TaxAmount"));

            // Sub-lines are read recursively with the same rules, so nesting of any depth ends up
            // in Unterpositionen.
            foreach (var unter in zugriff.Elemente(l, UnterzeilenName))
                p.Unterpositionen.Add(LiesPosition(unter));
            return p;
        }
    }
}
