/*
 * Turns the code values found in electronic invoices into German display text. These cover
 * document types, payment means, tax categories, allowance and charge reasons, exemption reasons,
 * electronic address schemes, currencies, units and countries. Each code list in this class is a
 * static frozen dictionary, built once with case-insensitive keys. Most public lookups delegate to
 * Nachschlagen. Units and countries follow the same contract through Einheiten.TryGet and
 * Laender.TryGet. Steuerart instead uses a switch, and IstUmsatzsteuer builds on that switch's
 * result. Anzahl reports the size of a table chosen by name.
 */
using System.Collections.Frozen;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// All tables are static readonly fields, filled when the class is first used and not changed
/// afterwards. Steuerart trims the code and upper-cases it with the invariant culture, so "vat", "
/// Mwst " and "TVA" all give "Umsatzsteuer". Null, empty or whitespace-only input trims to null or
/// "" and also counts as "Umsatzsteuer". An unmatched code comes back trimmed but in its original
/// casing. As a result, IstUmsatzsteuer is true for blank input and for every alias in the first
/// switch arm.
/// </summary>
public static class Codes {
    /// <summary>
    /// Copies the entries into a FrozenDictionary keyed with OrdinalIgnoreCase, whatever comparer
    /// the source dictionary used. The source tables below use Ordinal only while they are being
    /// built; once frozen, "eur" finds "EUR" and "vatex-eu-ic" finds "VATEX-EU-IC".
    /// </summary>
    private static FrozenDictionary<string, string> Erzeuge(IEnumerable<KeyValuePair<string, string>> eintraege)
        => eintraege.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    // ISO 15000-5 Befreiungsgründe
    private static Dictionary<string, string> BaueBefreiungsgruende() {
        // The sixteen fixed exemption codes go in first. The loop below then adds the lettered
        // sub-cases of Article 132 paragraph 1.
        var tabelle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["VATEX-EU-79-C"] = "Steuerbefreit nach Art. 79 Buchst. c MwStSystRL",
            ["VATEX-EU-132"] = "Steuerbefreit nach Art. 132 MwStSystRL",
            ["VATEX-EU-143"] = "Steuerbefreit nach Art. 143 MwStSystRL",
            ["VATEX-EU-148"] = "Steuerbefreit nach Art. 148 MwStSystRL",
            ["VATEX-EU-151"] = "Steuerbefreit nach Art. 151 MwStSystRL",
            ["VATEX-EU-309"] = "Steuerbefreit nach Art. 309 MwStSystRL (Reisebüroregelung)",
            ["VATEX-EU-AE"] = "Steuerschuldnerschaft des Leistungsempfängers",
            ["VATEX-EU-D"] = "Innergemeinschaftlicher Erwerb gebrauchter Beförderungsmittel",
            ["VATEX-EU-F"] = "Innergemeinschaftlicher Erwerb von Gebrauchtgegenständen",
            ["VATEX-EU-G"] = "Ausfuhr aus der EU",
            ["VATEX-EU-I"] = "Innergemeinschaftlicher Erwerb von Kunstgegenständen",
            ["VATEX-EU-IC"] = "Innergemeinschaftliche Lieferung",
            ["VATEX-EU-J"] = "Innergemeinschaftlicher Erwerb von Sammlerstücken und Antiquitäten",
            ["VATEX-EU-O"] = "Nicht steuerbar",
            ["VATEX-FR-FRANCHISE"] = "Umsatzsteuerbefreiung Kleinunternehmer (Frankreich)",
            ["VATEX-FR-CNWVAT"] = "Gutschrift ohne Umsatzsteuer (Verzicht des Lieferanten bei Rabatt, Frankreich)"
        };
        // The loop walks 'A' through 'Q' inclusive, which is 17 letters, so the finished table
        // holds 16 + 17 = 33 codes. It uses indexer assignment, so a key that already existed
        // would be overwritten instead of throwing.
        for (char buchstabe = 'A'; buchstabe <= 'Q'; buchstabe++) {
            // The key keeps the upper-case letter while the text uses the lower-case one. For 'C'
            // this gives the key "VATEX-EU-132-1C" and the text "Steuerbefreit nach Art. 132 Abs.
            // 1 Buchst. c MwStSystRL".
            tabelle[$"VATEX-EU-132-1{buchstabe}"] = $"Steuerbefreit nach Art. 132 Abs. 1 Buchst. {char.ToLowerInvariant(buchstabe)} MwStSystRL";
        }
        // The mutable dictionary is only an intermediate. Erzeuge copies it into the frozen table,
        // and nothing else keeps a reference to it.
        return tabelle;
    }

    /// <summary>
    /// This is the shared lookup behind the public methods that are written as one-liners. It
    /// returns "" for blank input, the table text on a hit, and otherwise the trimmed code itself,
    /// so callers always get a displayable string and never null.
    /// </summary>
    private static string Nachschlagen(FrozenDictionary<string, string> tabelle, string code) {
        // Null, empty and whitespace-only codes all end here. Returning "" rather than the input
        // keeps a blank cell blank, and it avoids calling Trim on null.
        if (string.IsNullOrWhiteSpace(code)) {
            return "";
        }
        // Trimming lets padded values taken from documents still match: " 380 " finds "380".
        string schluessel = code.Trim();
        // A missing table is treated like an unknown code rather than raising an exception. Either
        // way the caller gets the trimmed key back, so "999" yields "999" unchanged in its
        // original casing.
        if (tabelle is null || !tabelle.TryGetValue(schluessel, out string? name)) {
            return schluessel;
        }
        // On a hit, the text from the table is returned, not the caller's spelling of the code.
        return name;
    }

    // UN/CEFACT 1001: Dokumenttypen
    private static readonly FrozenDictionary<string, string> RechnungsartTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["380"] = "Rechnung",
        ["381"] = "Gutschrift",
        ["384"] = "Rechnungskorrektur",
        ["389"] = "Gutschrift (Selbstfakturierung)",
        ["326"] = "Teilrechnung",
        ["386"] = "Vorauszahlungsrechnung",
        ["875"] = "Abschlagsrechnung (Bau)",
        ["876"] = "Teilschlussrechnung (Bau)",
        ["877"] = "Schlussrechnung (Bau)",
        ["261"] = "Selbstfakturierte Gutschrift",
        ["262"] = "Gutschrift über Rabatte",
        ["383"] = "Belastungsanzeige",
        ["393"] = "Factoring-Rechnung",
        ["395"] = "Konsignationsrechnung",
        ["575"] = "Versicherungsrechnung",
        ["623"] = "Speditionsrechnung",
        ["780"] = "Frachtrechnung",
        ["82"] = "Rechnung über Messdienstleistungen",
        ["751"] = "Rechnungsinformation zu Buchungszwecken",
        ["71"] = "Zahlungsanforderung",
        ["325"] = "Proforma-Rechnung",
        ["382"] = "Provisionsabrechnung",
        ["388"] = "Steuerrechnung",
        ["390"] = "Delkredere-Rechnung",
        ["394"] = "Leasingrechnung",
        ["80"] = "Belastungsanzeige für Waren oder Dienstleistungen",
        ["81"] = "Gutschrift für Waren oder Dienstleistungen",
        ["83"] = "Gutschrift für finanzielle Anpassungen",
        ["84"] = "Belastungsanzeige für finanzielle Anpassungen"
    });

    // UN/CEFACT 4461: Zahlungsarten
    private static readonly FrozenDictionary<string, string> ZahlungsartTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["1"] = "Nicht definiert",
        ["10"] = "Barzahlung",
        ["20"] = "Scheck",
        ["30"] = "Überweisung",
        ["31"] = "Auslandsüberweisung",
        ["42"] = "Zahlung auf Bankkonto",
        ["48"] = "Kartenzahlung",
        ["49"] = "Lastschrift",
        ["54"] = "Kreditkarte",
        ["55"] = "Debitkarte",
        ["57"] = "Dauerauftrag",
        ["58"] = "SEPA-Überweisung",
        ["59"] = "SEPA-Lastschrift",
        ["68"] = "Online-Zahlungsdienst",
        ["97"] = "Verrechnung",
        ["ZZZ"] = "Sonstige"
    });

    // UN/CEFACT 5305: Steuerkategorien
    private static readonly FrozenDictionary<string, string> SteuerkategorieTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["S"] = "Umsatzsteuer",
        ["Z"] = "Nullsatz",
        ["E"] = "Steuerbefreit",
        ["AE"] = "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge)",
        ["K"] = "Innergemeinschaftliche Lieferung",
        ["G"] = "Ausfuhr außerhalb der EU",
        ["O"] = "Nicht steuerbar",
        ["L"] = "IGIC (Kanaren)",
        ["M"] = "IPSI (Ceuta/Melilla)",
        ["B"] = "Umsatzsteuer (Italien, Split Payment)"
    });

    // UN/CEFACT 5189: Abschlagsgründe
    private static readonly FrozenDictionary<string, string> AbschlagsgrundTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["41"] = "Bonus für vorzeitige Arbeiten",
        ["42"] = "Sonstiger Bonus",
        ["60"] = "Herstellerrabatt",
        ["62"] = "Wegen Militärstatus",
        ["63"] = "Wegen Arbeitsunfall",
        ["64"] = "Sondervereinbarung",
        ["65"] = "Rabatt für Produktionsfehler",
        ["66"] = "Rabatt für neue Filiale",
        ["67"] = "Rabatt für Musterware",
        ["68"] = "Rabatt für Restbestand",
        ["70"] = "Rabatt nach Incoterms",
        ["71"] = "Mengenschwellen-Nachlass am Verkaufsort",
        ["88"] = "Materialzuschlag/-abschlag",
        ["95"] = "Rabatt",
        ["100"] = "Sonderrabatt",
        ["102"] = "Langfristiger Rabatt",
        ["103"] = "Vorübergehender Rabatt",
        ["104"] = "Standardrabatt",
        ["105"] = "Jahresumsatzrabatt"
    });

    // UN/CEFACT 7161: Zuschlagsgründe
    private static readonly FrozenDictionary<string, string> ZuschlagsgrundTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["AA"] = "Werbung",
        ["AAA"] = "Telekommunikation",
        ["AAC"] = "Technische Änderung",
        ["AAD"] = "Auftragsfertigung",
        ["AAE"] = "Auslagen",
        ["AAF"] = "Außerhalb der Betriebsstätte",
        ["AAH"] = "Zusätzliche Bearbeitung",
        ["AAI"] = "Beglaubigung",
        ["AAS"] = "Abnahme",
        ["ABK"] = "Diverses",
        ["ABL"] = "Verpackungszuschlag",
        ["ADR"] = "Andere Dienstleistungen",
        ["ADT"] = "Abholung",
        ["FC"] = "Frachtkosten",
        ["FI"] = "Finanzierungskosten",
        ["IN"] = "Versicherung",
        ["LA"] = "Etikettierung",
        ["PC"] = "Verpackung",
        ["SAA"] = "Versand und Bearbeitung",
        ["SH"] = "Sonderbehandlung",
        ["TAC"] = "Fortbildung",
        ["TV"] = "Transport",
        ["ZZZ"] = "Sonstiges"
    });

    // ISO 15000-5: Befreiungsgründe
    private static readonly FrozenDictionary<string, string> BefreiungsgrundTabelle = Erzeuge(BaueBefreiungsgruende());

    // ISO 6523-2: Schemata für elektronische Adressen
    private static readonly FrozenDictionary<string, string> KennungsSchemaTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["0002"] = "SIRENE",
        ["0007"] = "Organisationsnummer (SE)",
        ["0009"] = "SIRET",
        ["0037"] = "LY-tunnus (FI)",
        ["0060"] = "DUNS",
        ["0088"] = "GLN",
        ["0160"] = "GTIN",
        ["0106"] = "KvK (NL)",
        ["0130"] = "Verzeichnis der EU-Kommission",
        ["0135"] = "SIA-Objektkennung (IT)",
        ["0142"] = "SECETI (IT)",
        ["0151"] = "ABN (AU)",
        ["0183"] = "UIDB (CH)",
        ["0184"] = "CVR (DK)",
        ["0188"] = "Unternehmensnummer (JP)",
        ["0190"] = "OIN (NL)",
        ["0191"] = "Registrierungscode (EE)",
        ["0192"] = "Organisasjonsnummer (NO)",
        ["0193"] = "UBL.BE-Teilnehmerkennung",
        ["0195"] = "UEN (SG)",
        ["0196"] = "Kennitala (IS)",
        ["0198"] = "ERSTORG (DK)",
        ["0199"] = "LEI",
        ["0200"] = "Rechtsträgercode (LT)",
        ["0201"] = "Codice Univoco Unità Organizzativa (IT)",
        ["0202"] = "PEC-Adresse (IT)",
        ["0204"] = "Leitweg-ID",
        ["0208"] = "Unternehmensnummer (BE)",
        ["0209"] = "GS1-Identifikationsschlüssel",
        ["0210"] = "Codice fiscale (IT)",
        ["0211"] = "Partita IVA (IT)",
        ["0212"] = "Organisationskennung (FI)",
        ["0213"] = "USt-IdNr. (FI)",
        ["0216"] = "OVT-Code (FI)",
        ["0218"] = "Registrierungsnummer (LV)",
        ["9906"] = "USt-IdNr. (IT)",
        ["9907"] = "Steuernummer (IT)",
        ["9910"] = "USt-IdNr. (HU)",
        ["9913"] = "Business Registers Network",
        ["9914"] = "USt-IdNr. (AT)",
        ["9915"] = "Verwaltungskennzeichen (AT)",
        ["9918"] = "SWIFT/BIC",
        ["9919"] = "Unternehmensregisternummer",
        ["9920"] = "NIF (ES)",
        ["9930"] = "USt-IdNr. (DE)",
        ["9932"] = "USt-IdNr. (GB)",
        ["9944"] = "USt-IdNr. (NL)",
        ["9945"] = "USt-IdNr. (PL)",
        ["9946"] = "USt-IdNr. (PT)",
        ["9947"] = "USt-IdNr. (RO)",
        ["9949"] = "USt-IdNr. (SI)",
        ["9950"] = "USt-IdNr. (SK)",
        ["9955"] = "USt-IdNr. (SE)",
        ["9957"] = "USt-IdNr. (FR)",
        ["9958"] = "Leitweg-ID (alt)",
        ["9959"] = "EIN (US)",
        ["0147"] = "Standard Company Code",
        ["0221"] = "Registrierungsnummer (JP)",
        ["0230"] = "National e-Invoicing Framework (MY)",
        ["0235"] = "Steuer-ID TIN (AE)",
        ["0248"] = "Steuer-ID (OM)",
        ["9933"] = "USt-IdNr. (GR)",
        ["DUNS"] = "DUNS",
        ["US:EIN"] = "EIN (US)",
        ["EM"] = "E-Mail"
    });

    // ISO 4217: Währungen
    private static readonly FrozenDictionary<string, string> WaehrungTabelle = Erzeuge(new Dictionary<string, string>(StringComparer.Ordinal) {
        ["EUR"] = "Euro",
        ["USD"] = "US-Dollar",
        ["CHF"] = "Schweizer Franken",
        ["GBP"] = "Britisches Pfund",
        ["JPY"] = "Japanischer Yen",
        ["CNY"] = "Renminbi Yuan",
        ["CAD"] = "Kanadischer Dollar",
        ["AUD"] = "Australischer Dollar",
        ["NZD"] = "Neuseeland-Dollar",
        ["SEK"] = "Schwedische Krone",
        ["NOK"] = "Norwegische Krone",
        ["DKK"] = "Dänische Krone",
        ["ISK"] = "Isländische Krone",
        ["PLN"] = "Polnischer Złoty",
        ["CZK"] = "Tschechische Krone",
        ["HUF"] = "Ungarischer Forint",
        ["RON"] = "Rumänischer Leu",
        ["BGN"] = "Bulgarischer Lew",
        ["TRY"] = "Türkische Lira",
        ["RUB"] = "Russischer Rubel",
        ["UAH"] = "Ukrainische Hrywnja",
        ["INR"] = "Indische Rupie",
        ["BRL"] = "Brasilianischer Real",
        ["MXN"] = "Mexikanischer Peso",
        ["ZAR"] = "Südafrikanischer Rand",
        ["SGD"] = "Singapur-Dollar",
        ["HKD"] = "Hongkong-Dollar",
        ["KRW"] = "Südkoreanischer Won",
        ["AED"] = "VAE-Dirham",
        ["SAR"] = "Saudi-Riyal",
        ["ILS"] = "Israelischer Schekel",
        ["RSD"] = "Serbischer Dinar",
        ["MYR"] = "Malaysischer Ringgit",
        ["OMR"] = "Omanischer Rial",
        ["THB"] = "Thailändischer Baht",
        ["IDR"] = "Indonesische Rupiah",
        ["PHP"] = "Philippinischer Peso",
        ["VND"] = "Vietnamesischer Dong",
        ["TWD"] = "Neuer Taiwan-Dollar",
        ["QAR"] = "Katar-Riyal",
        ["KWD"] = "Kuwait-Dinar",
        ["BHD"] = "Bahrain-Dinar"
    });

    /// <summary>Klartextname einer Mengeneinheit nach UN/ECE Recommendation 20.</summary>
    public static string Einheit(string code) {
        // Same contract as Nachschlagen: blank input yields "", so Trim is never called on null.
        if (string.IsNullOrWhiteSpace(code)) {
            return "";
        }
        // Trim before the lookup so that surrounding whitespace from the source document does not
        // cause a miss.
        string schluessel = code.Trim();
        // Falls back to the trimmed code both when Einheiten has no entry and when it reports a
        // hit with a null name. Either way, the result is never null.
        return Einheiten.TryGet(schluessel, out string? name) && name is not null ? name : schluessel;
    }

    /// <summary>
    /// Also trims before asking Einheiten, so padded codes count as known. It reports only whether
    /// TryGet succeeds and ignores the name. A code whose entry carries a null name is therefore
    /// "known" here, while Einheit still returns the code itself for it.
    /// </summary>
    public static bool IstBekannteEinheit(string code)
        => !string.IsNullOrWhiteSpace(code) && Einheiten.TryGet(code.Trim(), out _);

    /// <summary>Klartextname des Dokumenttyps.</summary>
    public static string Rechnungsart(string code) => Nachschlagen(RechnungsartTabelle, code);

    /// <summary>Klartextname der Zahlungsart.</summary>
    public static string Zahlungsart(string code) => Nachschlagen(ZahlungsartTabelle, code);

    /// <summary>Klartextname der Steuerkategorie.</summary>
    public static string Steuerkategorie(string code) => Nachschlagen(SteuerkategorieTabelle, code);

    /// <summary>Klartextname des Abschlagsgrunds.</summary>
    public static string Abschlagsgrund(string code) => Nachschlagen(AbschlagsgrundTabelle, code);

    /// <summary>Klartextname des Zuschlagsgrunds.</summary>
    public static string Zuschlagsgrund(string code) => Nachschlagen(ZuschlagsgrundTabelle, code);

    /// <summary>Klartextname des Befreiungsgrunds.</summary>
    public static string Befreiungsgrund(string code) => Nachschlagen(BefreiungsgrundTabelle, code);

    /// <summary>Ländername nach ISO 3166-1 alpha-2.</summary>
    public static string Land(string code) {
        // Blank or null country codes yield "", matching the other lookups.
        if (string.IsNullOrWhiteSpace(code)) {
            return "";
        }
        // Trimmed so that values such as " DE" still match a table entry.
        string schluessel = code.Trim();
        // Same fallback rule as Einheit. An unknown code, or a hit whose name is null, returns the
        // trimmed code unchanged.
        return Laender.TryGet(schluessel, out string? name) && name is not null ? name : schluessel;
    }

    /// <summary>Klartextname des elektronischen Adress-Schemas.</summary>
    public static string KennungsSchema(string code) => Nachschlagen(KennungsSchemaTabelle, code);

    /// <summary>Klartextname der Währung nach ISO 4217.</summary>
    public static string Waehrung(string code) => Nachschlagen(WaehrungTabelle, code);

    /// <summary>Klartextname der Steuerart.</summary>
    public static string Steuerart(string code) => code?.Trim().ToUpperInvariant() switch {
        null or "VAT" or "TVA" or "IVA" or "UST" or "MWST" or "" => "Umsatzsteuer",
        "GST" => "GST (Goods and Services Tax)",
        "HST" => "HST (Harmonized Sales Tax)",
        "PST" => "PST (Provincial Sales Tax)",
        "QST" => "QST (Quebec Sales Tax)",
        "SST" => "SST (Sales and Service Tax)",
        "STX" or "SALES TAX" or "SALESTAX" or "SALES" => "Sales Tax",
        "JCT" or "CT" => "Verbrauchsteuer (Consumption Tax)",
        "EXC" or "EXCISE" => "Verbrauchsteuer (Excise)",
        "TAX" => "Steuer",
        "OTH" or "OTHER" => "Sonstige Steuer",
        _ => code.Trim()
    };

    /// <summary>
    /// Prüft, ob die Steuerart als Umsatzsteuer einzuordnen ist.
    /// </summary>
    public static bool IstUmsatzsteuer(string code) => Steuerart(code) == "Umsatzsteuer";

    /// <summary>
    /// The table name is matched exactly and with case sensitivity, so "waehrung" does not match
    /// "Waehrung". Any unlisted name throws an ArgumentException whose message is the name that was
    /// passed in. The counts come from the frozen tables, so "Befreiungsgrund" gives 33 (16 fixed
    /// codes plus 17 lettered ones), and "Rechnungsart" gives 29.
    /// </summary>
    internal static int Anzahl(string tabelle) => tabelle switch {
        "Einheit" => Einheiten.Anzahl,
        "Land" => Laender.Anzahl,
        "Rechnungsart" => RechnungsartTabelle.Count,
        "Zahlungsart" => ZahlungsartTabelle.Count,
        "Steuerkategorie" => SteuerkategorieTabelle.Count,
        "Abschlagsgrund" => AbschlagsgrundTabelle.Count,
        "Zuschlagsgrund" => ZuschlagsgrundTabelle.Count,
        "Befreiungsgrund" => BefreiungsgrundTabelle.Count,
        "KennungsSchema" => KennungsSchemaTabelle.Count,
        "Waehrung" => WaehrungTabelle.Count,
        _ => throw new ArgumentException(tabelle)
    };
}
