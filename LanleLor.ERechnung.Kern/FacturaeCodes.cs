/*
 * Translates the code values of a Facturae invoice into German display labels and into codes from
 * other standards: ISO 3166-1 alpha-2 countries, UNTDID invoice type and payment means codes,
 * UN/ECE Rec. 20 units and MIME types. Larger tables are frozen dictionaries built once when the
 * class is first used, and they are read-only after that. The short code lists are switch
 * expressions. Each lookup trims its input, and an unknown code is handed back as text rather than
 * rejected, so no lookup throws. Blank or null input gives null, an empty string or a generic
 * word, depending on the method.
 */
using System.Collections.Frozen;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Aufzählungen und Code-Tabellen nach Facturae 3.2.x.
/// </summary>
internal static class FacturaeCodes
{
    public const string Ausgleichszuschlag =
        "Recargo de equivalencia (Ausgleichszuschlag)";

    /// <summary>
    /// Builds each lookup table with OrdinalIgnoreCase, so keys match regardless of case: "esp" and
    /// "Esp" both find the "ESP" entry. The frozen result is built once at type initialization and
    /// suits tables that are only read afterwards.
    /// </summary>
    private static FrozenDictionary<string, T> Tabelle<T>(IEnumerable<KeyValuePair<string, T>> e) =>
        e.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>ISO 3166-1 alpha-3 (eInvoicing CountryCode) zu alpha-2. null bei leerer Eingabe.</summary>
    public static string? Land(string? code)
    {
        // Blank input gives null rather than an empty string, so a caller can leave the country
        // element out entirely.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // The code is trimmed before lookup, so " ESP " still resolves to "ES".
        var v = code.Trim();
        // A code missing from the table is returned trimmed but otherwise unchanged. Two-letter
        // input such as "DE" therefore passes through as "DE", and an unlisted alpha-3 code such
        // as "NPL" also comes back as "NPL", not as a two-letter code.
        return Land3Zu2.TryGetValue(v, out var alpha2) ? alpha2 : v;
    }

    /// <summary>
    /// Keys are ISO alpha-3 codes and values are their alpha-2 equivalents; only the countries
    /// listed here are converted.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Land3Zu2 = Tabelle(
        new Dictionary<string, string>
        {
            ["AUT"] = "AT", ["BEL"] = "BE", ["BGR"] = "BG", ["HRV"] = "HR", ["CYP"] = "CY", ["CZE"] = "CZ",
            ["DNK"] = "DK", ["EST"] = "EE", ["FIN"] = "FI", ["FRA"] = "FR", ["DEU"] = "DE", ["GRC"] = "GR",
            ["HUN"] = "HU", ["IRL"] = "IE", ["ITA"] = "IT", ["LVA"] = "LV", ["LTU"] = "LT", ["LUX"] = "LU",
            ["MLT"] = "MT", ["NLD"] = "NL", ["POL"] = "PL", ["PRT"] = "PT", ["ROU"] = "RO", ["SVK"] = "SK",
            ["SVN"] = "SI", ["ESP"] = "ES", ["SWE"] = "SE", ["GBR"] = "GB", ["CHE"] = "CH", ["NOR"] = "NO",
            ["ISL"] = "IS", ["LIE"] = "LI", ["AND"] = "AD", ["MCO"] = "MC", ["SMR"] = "SM", ["VAT"] = "VA",
            ["GIB"] = "GI", ["ALB"] = "AL", ["BIH"] = "BA", ["MKD"] = "MK", ["MNE"] = "ME", ["SRB"] = "RS",
            ["MDA"] = "MD", ["UKR"] = "UA", ["BLR"] = "BY", ["RUS"] = "RU", ["TUR"] = "TR", ["GEO"] = "GE",
            ["ARM"] = "AM", ["AZE"] = "AZ",
            ["USA"] = "US", ["CAN"] = "CA", ["MEX"] = "MX", ["ARG"] = "AR", ["BOL"] = "BO", ["BRA"] = "BR",
            ["CHL"] = "CL", ["COL"] = "CO", ["CRI"] = "CR", ["CUB"] = "CU", ["DOM"] = "DO", ["ECU"] = "EC",
            ["SLV"] = "SV", ["GTM"] = "GT", ["HND"] = "HN", ["NIC"] = "NI", ["PAN"] = "PA", ["PRY"] = "PY",
            ["PER"] = "PE", ["PRI"] = "PR", ["URY"] = "UY", ["VEN"] = "VE", ["HTI"] = "HT", ["JAM"] = "JM",
            ["TTO"] = "TT", ["BHS"] = "BS", ["BRB"] = "BB", ["BLZ"] = "BZ",
            ["MAR"] = "MA", ["DZA"] = "DZ", ["TUN"] = "TN", ["LBY"] = "LY", ["EGY"] = "EG", ["SEN"] = "SN",
            ["MRT"] = "MR", ["MLI"] = "ML", ["GNQ"] = "GQ", ["NGA"] = "NG", ["GHA"] = "GH", ["CIV"] = "CI",
            ["CMR"] = "CM", ["AGO"] = "AO", ["ZAF"] = "ZA", ["KEN"] = "KE", ["ETH"] = "ET", ["TZA"] = "TZ",
            ["MOZ"] = "MZ", ["NAM"] = "NA",
            ["SAU"] = "SA", ["ARE"] = "AE", ["QAT"] = "QA", ["KWT"] = "KW", ["BHR"] = "BH", ["OMN"] = "OM",
            ["JOR"] = "JO", ["LBN"] = "LB", ["ISR"] = "IL", ["IRN"] = "IR", ["IRQ"] = "IQ", ["SYR"] = "SY",
            ["CHN"] = "CN", ["HKG"] = "HK", ["MAC"] = "MO", ["TWN"] = "TW", ["JPN"] = "JP", ["KOR"] = "KR",
            ["IND"] = "IN", ["PAK"] = "PK", ["BGD"] = "BD", ["LKA"] = "LK", ["THA"] = "TH", ["VNM"] = "VN",
            ["IDN"] = "ID", ["MYS"] = "MY", ["SGP"] = "SG", ["PHL"] = "PH", ["KAZ"] = "KZ", ["UZB"] = "UZ",
            ["AUS"] = "AU", ["NZL"] = "NZ",
        });

    /// <summary>
    /// Exposes the table as a plain sequence of alpha-3/alpha-2 pairs, so callers can enumerate
    /// every known mapping without access to the dictionary's lookup methods.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> AlleLaender => Land3Zu2;

    // Spanische Steuerarten (01-29, nach Facturae-Anlage2, Beschreibungen gekürzt)
    private static readonly FrozenDictionary<string, (string Kurz, string Lang)> Steuerarten = Tabelle(
        new Dictionary<string, (string, string)>
        {
            // Each entry pairs a short name (Kurz) with a longer German description (Lang); the
            // methods below pick one or the other. Keys are two-digit strings, so "1" does not
            // match "01".
            ["01"] = ("IVA", "Umsatzsteuer (IVA)"),
            ["02"] = ("IPSI", "IPSI (Steuer auf Produktion, Dienstleistungen und Einfuhr, Ceuta und Melilla)"),
            ["03"] = ("IGIC", "IGIC (Allgemeine indirekte Steuer der Kanaren)"),
            ["04"] = ("IRPF", "Einkommensteuer-Einbehalt (IRPF)"),
            ["05"] = ("Sonstige Steuer", "Sonstige Steuer"),
            ["06"] = ("ITPAJD", "ITPAJD (Grunderwerb- und Beurkundungssteuer)"),
            ["07"] = ("IE", "Verbrauchsteuer (Impuestos Especiales)"),
            ["08"] = ("Zoll", "Zollabgabe (Renta de Aduanas)"),
            ["09"] = ("IGTECM", "IGTECM (Steuer auf Gütertransport, Ceuta und Melilla)"),
            ["10"] = ("IECDPCAC", "IECDPCAC (Steuer auf Kohlenwasserstoffe, Kanaren)"),
            ["11"] = ("IIIMAB", "IIIMAB (Steuer auf Einfuhr und Lieferung, Balearen)"),
            ["12"] = ("ICIO", "ICIO (Steuer auf Bauten, Anlagen und Bauarbeiten)"),
            ["13"] = ("IMVDN", "IMVDN (Steuer auf Verkäufe über Einzelhandelsmengen, Navarra)"),
            ["14"] = ("IMSN", "IMSN (Steuer auf Dienstleistungen, Navarra)"),
            ["15"] = ("IMGSN", "IMGSN (Allgemeine Steuer auf Dienstleistungen, Navarra)"),
            ["16"] = ("IMPN", "IMPN (Steuer auf Produktion, Navarra)"),
            ["17"] = ("REIVA", "Sonderregelung IVA (REIVA)"),
            ["18"] = ("REIGIC", "Sonderregelung IGIC (REIGIC)"),
            ["19"] = ("REIPSI", "Sonderregelung IPSI (REIPSI)"),
            ["20"] = ("IPS", "IPS (Versicherungsprämiensteuer)"),
            ["21"] = ("RLEA", "RLEA (Sonderregelung Lieferungen, Ceuta und Melilla)"),
            ["22"] = ("IVPEE", "IVPEE (Steuer auf Stromerzeugung)"),
            ["23"] = ("IPCNG", "IPCNG (Steuer auf Erdgas)"),
            ["24"] = ("IACNV", "IACNV (Steuer auf Kohle)"),
            ["25"] = ("IDEC", "IDEC (Steuer auf Einlagen bei Kreditinstituten)"),
            ["26"] = ("ILTCAC", "ILTCAC (Steuer auf Glücksspiel, Kanaren)"),
            ["27"] = ("IGFEI", "IGFEI (Steuer auf fluorierte Treibhausgase)"),
            ["28"] = ("IRNR", "IRNR (Einkommensteuer Gebietsfremder)"),
            ["29"] = ("ISS", "ISS (Steuer auf Finanzdienstleistungen)"),
        });

    /// <summary>
    /// Gives the short tax name only when a label is worth showing: blank input and "01" both give
    /// null. A known code gives its short name, for example " 04 " gives "IRPF". Any other code
    /// gives "Steuerart " followed by the trimmed code, for example "99" gives "Steuerart 99".
    /// </summary>
    public static string? SteuerartKurz(string? code)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Trim() == "01") return null; // IVA ist Standard
        return Steuerarten.TryGetValue(code.Trim(), out var t) ? t.Kurz : $"Steuerart {code.Trim()}";
    }

    /// <summary>
    /// Unlike SteuerartKurz, this always returns text: blank input gives the generic "Steuer" and
    /// "01" gives "IVA". Other codes are resolved the same way as in SteuerartKurz.
    /// </summary>
    public static string SteuerartName(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "Steuer";
        return code.Trim() == "01" ? "IVA"
            : Steuerarten.TryGetValue(code.Trim(), out var t) ? t.Kurz
            : $"Steuerart {code.Trim()}";
    }

    /// <summary>
    /// Gives the long description, so "01" yields "Umsatzsteuer (IVA)". Blank and unknown codes
    /// fall back the same way as in SteuerartName.
    /// </summary>
    public static string SteuerartLang(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "Steuer";
        return Steuerarten.TryGetValue(code.Trim(), out var t) ? t.Lang : $"Steuerart {code.Trim()}";
    }

    /// <summary>
    /// The input is trimmed and upper-cased before matching, so "or" gives the corrective-invoice
    /// label. Unmatched input is returned trimmed in its original case, and null gives an empty
    /// string.
    /// </summary>
    public static string Rechnungsklasse(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "OO" => "Originalrechnung",
        "OR" => "Berichtigende Originalrechnung (Rechnungskorrektur)",
        "OC" => "Zusammenfassende Originalrechnung (Sammelrechnung)",
        "CO" => "Kopie der Originalrechnung",
        "CR" => "Kopie der berichtigenden Rechnung",
        "CC" => "Kopie der zusammenfassenden Rechnung",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Maps the invoice class to a UNTDID 1001 document type: "OR" and "CR" (corrective original
    /// and copy) give "384", a corrected invoice. Everything else, including null and unknown
    /// classes, gives "380", a commercial invoice.
    /// </summary>
    public static string RechnungsartCode(string? klasse) =>
        klasse?.Trim().ToUpperInvariant() is "OR" or "CR" ? "384" : "380";

    /// <summary>
    /// True only for the three copy classes "CO", "CR" and "CC", compared after trimming and
    /// upper-casing; null and every other value give false.
    /// </summary>
    public static bool IstKopie(string? klasse) =>
        klasse?.Trim().ToUpperInvariant() is "CO" or "CR" or "CC";

    /// <summary>
    /// Same pattern as Rechnungsklasse: case-insensitive match on the trimmed code, with the
    /// trimmed input echoed back when nothing matches.
    /// </summary>
    public static string Dokumentart(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "FC" => "Vollständige Rechnung (Factura completa)",
        "FA" => "Vereinfachte Rechnung (Factura simplificada)",
        "AF" => "Selbstfakturierte Rechnung (Autofactura)",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Identifies who issued the document; "RE" marks a self-billed invoice drawn up by the
    /// recipient.
    /// </summary>
    public static string Ausstellerart(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "EM" => "Rechnungssteller",
        "RE" => "Rechnungsempfänger (Selbstfaktura)",
        "TE" => "Dritter im Auftrag des Rechnungsstellers",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Distinguishes a single invoice ("I") from a batch of several invoices ("L"), matched
    /// case-insensitively.
    /// </summary>
    public static string Modalitaet(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "I" => "Einzelrechnung",
        "L" => "Stapel (mehrere Rechnungen)",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Single-letter person type; lower-case "f" or "j" also match because the input is upper-cased
    /// first.
    /// </summary>
    public static string Personenart(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "F" => "Natürliche Person",
        "J" => "Juristische Person",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Residence codes are matched case-insensitively, so "r" gives the Spanish-resident label.
    /// </summary>
    public static string Ansaessigkeit(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "R" => "ansässig in Spanien",
        "E" => "im Ausland ansässig",
        "U" => "in der EU ansässig",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// The reason codes are numeric, so only trimming is applied and there is no case folding. The
    /// match is exact: "1" is not "01" and is returned as "1". Codes outside 01 to 16 and 80 to 85
    /// are echoed back unchanged.
    /// </summary>
    public static string Korrekturgrund(string? code) => code?.Trim() switch
    {
        "01" => "Rechnungsnummer",
        "02" => "Rechnungsserie",
        "03" => "Ausstellungsdatum",
        "04" => "Name oder Firma des Rechnungsstellers",
        "05" => "Name oder Firma des Empfängers",
        "06" => "Steuernummer des Rechnungsstellers",
        "07" => "Steuernummer des Empfängers",
        "08" => "Anschrift des Rechnungsstellers",
        "09" => "Anschrift des Empfängers",
        "10" => "Einzelheiten des Geschäftsvorfalls",
        "11" => "Anzuwendender Steuersatz",
        "12" => "Anzuwendender Steuerbetrag",
        "13" => "Anzuwendendes Datum oder Zeitraum",
        "14" => "Rechnungsklasse",
        "15" => "Rechtliche Hinweise",
        "16" => "Bemessungsgrundlage",
        "80" => "Berechnung der berechneten Steuerbeträge",
        "81" => "Berechnung der einbehaltenen Steuerbeträge",
        "82" => "Geänderte Bemessungsgrundlage wegen Rückgabe von Verpackungen",
        "83" => "Geänderte Bemessungsgrundlage wegen Rabatten und Boni",
        "84" => "Geänderte Bemessungsgrundlage wegen rechtskräftiger gerichtlicher oder behördlicher Entscheidung",
        "85" => "Geänderte Bemessungsgrundlage wegen Insolvenzverfahren",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Same exact, trim-only matching as Korrekturgrund. Null gives an empty string and unknown
    /// codes are returned trimmed.
    /// </summary>
    public static string Korrekturmethode(string? code) => code?.Trim() switch
    {
        "01" => "Vollständige Berichtigung (Rectificación íntegra)",
        "02" => "Berichtigung durch Differenzen (Rectificación por diferencias)",
        "03" => "Berichtigung durch Mengenrabatt über einen Zeitraum",
        "04" => "Von der Steuerbehörde genehmigtes Verfahren",
        _ => code?.Trim() ?? ""
    };

    /// <summary>
    /// Labels the role of an administrative unit. Null gives the bare word "Stelle", and any
    /// unlisted non-null code is appended, for example "05" gives "Stelle 05".
    /// </summary>
    public static string Stelle(string? code) => code?.Trim() switch
    {
        "01" => "Buchhaltungsstelle (Oficina Contable, OC)",
        "02" => "Verwaltungsorgan (Órgano Gestor, OG)",
        "03" => "Bearbeitungsstelle (Unidad Tramitadora, UT)",
        "04" => "Antragstellendes Organ (Órgano Proponente, OP)",
        { } x => $"Stelle {x}",
        _ => "Stelle"
    };

    /// <summary>
    /// Shorter twin of Stelle with the same codes and fallbacks; it keeps only the abbreviation in
    /// parentheses. A code added to one of the two methods needs the same entry in the other.
    /// </summary>
    public static string StelleKurz(string? code) => code?.Trim() switch
    {
        "01" => "Buchhaltungsstelle (OC)",
        "02" => "Verwaltungsorgan (OG)",
        "03" => "Bearbeitungsstelle (UT)",
        "04" => "Antragstellendes Organ (OP)",
        { } x => $"Stelle {x}",
        _ => "Stelle"
    };

    // Mengeneinheiten mit Codes aus UN/ECE Rec. 20
    private static readonly FrozenDictionary<string, (string? Code, string Bez)> Einheiten = Tabelle(
        new Dictionary<string, (string?, string)>
        {
            // Each entry holds a UN/ECE Rec. 20 code, or null where none is mapped, together with
            // a German name. Einheit returns the code when present and otherwise the name: "01"
            // gives "C62", "06" gives "Kisten", and an unknown "99" is returned as "99".
            ["01"] = ("C62", "Stück"),
            ["02"] = ("HUR", "Stunden"),
            ["03"] = ("KGM", "Kilogramm"),
            ["04"] = ("LTR", "Liter"),
            ["05"] = (null, "Sonstige"),
            ["06"] = (null, "Kisten"),
            ["07"] = (null, "Tabletts"),
            ["08"] = (null, "Fässer"),
            ["09"] = (null, "Behälter (Bidones)"),
            ["10"] = ("XBG", "Beutel"),
            ["11"] = (null, "Gasflaschen"),
            ["12"] = ("XBO", "Flaschen"),
            ["13"] = (null, "Dosen (Botes)"),
            ["14"] = (null, "Getränkekartons"),
            ["15"] = ("CLT", "Zentiliter"),
            ["16"] = ("CMT", "Zentimeter"),
            ["17"] = (null, "Eimer"),
            ["18"] = ("DZN", "Dutzend"),
            ["19"] = (null, "Etuis"),
            ["20"] = (null, "Kanister"),
            ["21"] = ("GRM", "Gramm"),
            ["22"] = ("KMT", "Kilometer"),
            ["23"] = (null, "Konservendosen"),
            ["24"] = (null, "Bündel"),
            ["25"] = ("MTR", "Meter"),
            ["26"] = ("MMT", "Millimeter"),
            ["27"] = (null, "6er-Packungen"),
            ["28"] = (null, "Pakete"),
            ["29"] = (null, "Portionen"),
            ["30"] = (null, "Rollen"),
            ["31"] = (null, "Umschläge"),
            ["32"] = (null, "Schalen"),
            ["33"] = ("MTQ", "Kubikmeter"),
            ["34"] = ("SEC", "Sekunden"),
            ["35"] = ("WTT", "Watt"),
            ["36"] = ("KWH", "Kilowattstunden"),
        });

    /// <summary>UN/ECE-Code einer Einheit, ohne Code ihre Bezeichnung; null bei leerer Eingabe.</summary>
    public static string? Einheit(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null
        : Einheiten.TryGetValue(code.Trim(), out var e) ? e.Code ?? e.Bez : code.Trim();

    /// <summary>
    /// Lists only the units that have a UN/ECE code: the projection yields null for unmapped
    /// entries, and OfType&lt;string&gt; drops those nulls.
    /// </summary>
    internal static IEnumerable<string> AlleUneceEinheiten => Einheiten.Values.Select(v => v.Code).OfType<string>();

    // Zahlungsmittel mit UN/CEFACT-Code (UNTDID 4461)
    private static readonly FrozenDictionary<string, (string? R, string Bez)> Zahlungsmittel = Tabelle(
        new Dictionary<string, (string?, string)>
        {
            // R holds the UNTDID 4461 payment means code, or null where none is mapped.
            // Zahlungsart returns it together with the German name: "04" gives ("30",
            // "Überweisung"), "03" gives (null, "Quittung (Recibo)"), unknown "99" gives (null,
            // "99"), and blank input gives (null, "").
            ["01"] = ("10", "Barzahlung"),
            ["02"] = ("49", "Lastschrift"),
            ["03"] = (null, "Quittung (Recibo)"),
            ["04"] = ("30", "Überweisung"),
            ["05"] = (null, "Akzeptierter Wechsel"),
            ["06"] = (null, "Dokumentenakkreditiv"),
            ["07"] = (null, "Vertragszuschlag (Contrato de adjudicación)"),
            ["08"] = (null, "Wechsel"),
            ["09"] = (null, "Eigenwechsel an Order"),
            ["10"] = (null, "Eigenwechsel nicht an Order"),
            ["11"] = ("20", "Scheck"),
            ["12"] = (null, "Wiederauffüllung (Reposición)"),
            ["13"] = (null, "Sonderzahlung"),
            ["14"] = ("97", "Verrechnung"),
            ["15"] = (null, "Postanweisung"),
            ["16"] = (null, "Bestätigter Scheck"),
            ["17"] = (null, "Bankscheck"),
            ["18"] = (null, "Nachnahme"),
            ["19"] = ("48", "Kartenzahlung"),
        });

    /// <summary>(UN/CEFACT-Code, Praxisbezeichnung) einer Zahlungsart.</summary>
    public static (string? Code, string Bez) Zahlungsart(string? code) =>
        string.IsNullOrWhiteSpace(code) ? (null, "")
        : Zahlungsmittel.TryGetValue(code.Trim(), out var z) ? (z.R, z.Bez) : (null, code.Trim());

    // MIME-Typen gängiger Anhangformate
    public static string? MimeTyp(string? format) => format?.Trim().TrimStart('.').ToLowerInvariant() switch
    {
        "pdf" => "application/pdf",
        "xml" => "application/xml",
        "gif" => "image/gif",
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "tif" or "tiff" => "image/tiff",
        "txt" => "text/plain",
        "csv" => "text/csv",
        "htm" or "html" => "text/html",
        "zip" => "application/zip",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "odt" => "application/vnd.oasis.opendocument.text",
        "ods" => "application/vnd.oasis.opendocument.spreadsheet",
        _ => null
    };
}
