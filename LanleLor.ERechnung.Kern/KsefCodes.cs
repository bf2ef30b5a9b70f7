using System.Collections.Frozen;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Übersetzungstabellen für die in KSeF-Rechnungen verwendeten Codes und Freitexte.
/// Unbekannte Eingabewerte werden nicht erraten, sondern unverändert (getrimmt)
/// zurückgegeben bzw. als <c>null</c> gemeldet.
/// </summary>
internal static class KsefCodes
{
    /// <summary>Hinweistext Kassenmethode (metoda kasowa).</summary>
    public const string KassenMethode = "Kassenmethode (metoda kasowa)";

    /// <summary>Hinweistext Selbstfakturierung (samofakturowanie).</summary>
    public const string Selbstfakturierung = "Selbstfakturierung (samofakturowanie)";

    /// <summary>Hinweistext Steuerschuldnerschaft des Leistungsempfängers (odwrotne obciążenie).</summary>
    public const string Steuerschuldumkehr = "Steuerschuldnerschaft des Leistungsempfängers (odwrotne obciążenie)";

    /// <summary>Hinweistext Mechanismus der geteilten Zahlung (Split Payment).</summary>
    public const string GeteilteZahlung = "Mechanismus der geteilten Zahlung (mechanizm podzielonej płatności, MPP / Split Payment)";

    /// <summary>Hinweistext vereinfachtes Dreiecksgeschäft (Art. 135, 136 UStG-PL).</summary>
    public const string Dreiecksgeschaeft = "Vereinfachtes Verfahren beim Dreiecksgeschäft durch den zweiten Unternehmer in der Reihe (Art. 135, 136 UStG-PL)";

    /// <summary>Hinweistext innergemeinschaftliche Lieferung neuer Beförderungsmittel.</summary>
    public const string NeueFahrzeuge = "Innergemeinschaftliche Lieferung neuer Beförderungsmittel";

    /// <summary>Hinweistext Pflicht nach Art. 42 Abs. 5 UStG-PL (neue Beförderungsmittel).</summary>
    public const string NeueFahrzeugePflicht =
        "Pflicht nach Art. 42 Abs. 5 UStG-PL (neue Beförderungsmittel)";

    /// <summary>Hinweistext Margenbesteuerung allgemein.</summary>
    public const string MargeAllgemein = "Margenbesteuerung (Art. 119, 120 UStG-PL)";

    /// <summary>Hinweistext Margenbesteuerung für Reiseleistungen.</summary>
    public const string MargeReisen = "Margenbesteuerung für Reiseleistungen (Art. 119 UStG-PL)";

    /// <summary>Hinweistext Margenbesteuerung für gebrauchte Gegenstände.</summary>
    public const string MargeGebraucht = "Margenbesteuerung für gebrauchte Gegenstände (Art. 120 UStG-PL)";

    /// <summary>Hinweistext Margenbesteuerung für Kunstgegenstände.</summary>
    public const string MargeKunst = "Margenbesteuerung für Kunstgegenstände (Art. 120 UStG-PL)";

    /// <summary>Hinweistext Margenbesteuerung für Sammlerstücke und Antiquitäten.</summary>
    public const string MargeSammlung = "Margenbesteuerung für Sammlerstücke und Antiquitäten (Art. 120 UStG-PL)";

    /// <summary>
    /// Wandelt einen KSeF-Rechnungsart-Code
    /// (<c>VAT</c>, <c>KOR</c>, <c>ROZ</c>, <c>ZAL</c>, <c>UPR</c>, <c>KOR_ZAL</c>, <c>KOR_ROZ</c>)
    /// in Rechnungsart-Code, Name und Hinweis. Ein unbekannter Wert ergibt eine
    /// Rechnung (380) mit dem Originalcode als Hinweis.
    /// </summary>
    public static Rechnungsart Art(string? code)
    {
        // A null code becomes an empty key so the lookup still runs. An empty or whitespace code
        // yields 380 with no hint, not a hint with an empty code after the colon.
        var schluessel = code?.Trim() ?? "";
        // Rechnungsarten ignores case, so "kor" finds the KOR entry. The hint for an unknown code
        // still shows the trimmed input in its original case.
        return Rechnungsarten.TryGetValue(schluessel, out var art)
            ? art
            : new Rechnungsart("380", "Rechnung", schluessel.Length == 0 ? null : $"Rechnungsart laut KSeF: {schluessel}");
    }

    /// <summary>
    /// Übersetzt einen KSeF-Zahlungsform-Code (1=Bargeld, 2=Karte, 3=Gutschein, 4=Scheck,
    /// 5=Kredit, 6=Überweisung, 7=mobile Zahlung) in einen UNTDID-4461-Code samt Bezeichnung.
    /// Unbekannte Codes ergeben "ZZZ" mit dem Originalwert als Text.
    /// </summary>
    public static (string Code, string Text) Zahlungsform(string? code)
    {
        // Null skips every case and reaches the default branch.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return ("10", "Barzahlung");
            case "2": return ("48", "Kartenzahlung");
            case "3": return ("ZZZ", "Gutschein");
            case "4": return ("20", "Scheck");
            case "5": return ("ZZZ", "Kredit");
            case "6": return ("30", "Überweisung");
            case "7": return ("ZZZ", "Mobile Zahlung");
            // Codes 3, 5 and 7 also map to ZZZ, so ZZZ alone does not separate known from unknown
            // codes; only the text does. An unknown code returns its trimmed value as text, and
            // null returns "".
            default: return ("ZZZ", wert ?? "");
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Rollencode eines weiteren Beteiligten in eine sprechende
    /// Beschreibung. Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string Rolle(string? code)
    {
        // Null skips every case and gives an empty description.
        var wert = code?.Trim();
        // Matching is exact after trimming, so "01" or "1.0" are not role 1 and are returned as
        // given.
        switch (wert)
        {
            case "1": return "Faktor";
            case "2": return "Warenempfänger (Odbiorca)";
            case "3": return "Ursprünglicher Rechtsträger (Podmiot pierwotny)";
            case "4": return "Zusätzlicher Käufer";
            case "5": return "Ausstellender im Namen des Verkäufers";
            case "6": return "Zahlender anstelle des Käufers";
            case "7": return "Gebietskörperschaft (JST), Aussteller";
            case "8": return "Gebietskörperschaft (JST), Empfänger";
            case "9": return "Mitglied einer Umsatzsteuergruppe, Aussteller";
            case "10": return "Mitglied einer Umsatzsteuergruppe, Empfänger";
            case "11": return "Mitarbeiter";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Rollencode eines bevollmächtigten Beteiligten in eine
    /// sprechende Beschreibung. Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string RolleBevollmaechtigter(string? code)
    {
        // Null skips every case and gives an empty description.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return "Vollstreckungsbehörde";
            case "2": return "Gerichtsvollzieher";
            case "3": return "Steuervertreter";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Statuscode des Steuerpflichtigen in eine sprechende
    /// Beschreibung. Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string StatusSteuerpflichtiger(string? code)
    {
        // Null skips every case and gives an empty description.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return "in Liquidation";
            case "2": return "im Restrukturierungsverfahren";
            case "3": return "in der Insolvenz";
            case "4": return "Unternehmen im Nachlass";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Korrekturtyp in eine sprechende Beschreibung des
    /// Wirkungszeitraums. Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string TypKorrektur(string? code)
    {
        // Null skips every case and gives an empty description.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return "Die Korrektur wirkt im Zeitraum der ursprünglichen Rechnung.";
            case "2": return "Die Korrektur wirkt im Zeitraum der Korrekturrechnung.";
            case "3": return "Die Korrektur wirkt in einem anderen Zeitraum (je Position unterschiedlich möglich).";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Liefert Steuerkategorie, Satz und Hinweis für einen KSeF-Steuersatzwert
    /// (<c>23</c>, <c>22</c>, <c>8</c>, <c>7</c>, <c>5</c>, <c>4</c>, <c>3</c>, <c>0</c>,
    /// <c>np</c>, <c>0 kr</c>, <c>0 wdt</c>, <c>0 ex</c>, <c>zw</c>, <c>oo</c>,
    /// <c>np I</c>, <c>np II</c>). Leere oder unbekannte Werte ergeben <c>null</c>.
    /// </summary>
    public static Steuersatz? Satz(string? p12)
    {
        var wert = p12?.Trim();
        // Empty and whitespace-only values return null here. From this point on, wert is
        // non-empty.
        if (string.IsNullOrEmpty(wert))
        {
            return null;
        }

        // Lowercasing lets "NP I", "Np II" or "0 WDT" match. Only the ends are trimmed, so the
        // inner spacing must be exactly one space: "0  kr" or "np  i" fall through to null.
        switch (wert.ToLowerInvariant())
        {
            // Matching is on exact text, so "23.0", "23%" or "023" are unknown and yield null.
            case "23":
                return new Steuersatz("S", 23m, null);
            case "22":
                return new Steuersatz("S", 22m, null);
            case "8":
                return new Steuersatz("S", 8m, null);
            case "7":
                return new Steuersatz("S", 7m, null);
            case "5":
                return new Steuersatz("S", 5m, null);
            case "4":
                return new Steuersatz("S", 4m, null);
            case "3":
                return new Steuersatz("S", 3m, null);
            case "0":
                // A bare "0" gets category Z like "0 kr". Only "0 wdt" (K) and "0 ex" (G) are told
                // apart by category; the other zero rates differ only in the hint.
                return new Steuersatz("Z", 0m, "0 % (FA(2), ohne nähere Angabe)");
            case "np":
                // Categories O, E and AE carry a null rate, while Z, K and G carry 0. Callers must
                // handle a missing Satz as well as zero.
                return new Steuersatz("O", null, "nicht im Inland steuerbar (np)");
            case "0 kr":
                return new Steuersatz("Z", 0m, "0 % im Inland (ohne innergemeinschaftliche Lieferung und Ausfuhr)");
            case "0 wdt":
                return new Steuersatz("K", 0m, "0 % innergemeinschaftliche Lieferung (WDT)");
            case "0 ex":
                return new Steuersatz("G", 0m, "0 % Ausfuhr");
            case "zw":
                return new Steuersatz("E", null, "steuerfrei (zw)");
            case "oo":
                return new Steuersatz("AE", null, "Umkehrung der Steuerschuldnerschaft (odwrotne obciążenie)");
            case "np i":
                return new Steuersatz("O", null, "nicht steuerbar, Leistungsort außerhalb Polens (np I)");
            case "np ii":
                return new Steuersatz("O", null, "nicht im Inland steuerbar, Dienstleistung nach Art. 100 Abs. 1 Nr. 4 UStG-PL (np II)");
            default:
                return null;
        }
    }

    /// <summary>
    /// Übersetzt die GTU_01..GTU_13-Codes (Grupa Towarów i Usług) in ihre sprechende
    /// Bedeutung. Unbekannte Codes werden getrimmt und in Großbuchstaben übernommen.
    /// </summary>
    public static string Gtu(string? code)
    {
        // The value is trimmed and uppercased before matching, so " gtu_05 " matches. An unknown
        // value is returned uppercased, e.g. " gtu_99 " → "GTU_99", and null gives "".
        var wert = code?.Trim().ToUpperInvariant();
        switch (wert)
        {
            case "GTU_01": return "GTU_01 – alkoholische Getränke";
            case "GTU_02": return "GTU_02 – Kraftstoffe (Motorenbenzin, Diesel, Gas)";
            case "GTU_03": return "GTU_03 – Heizöl, Schmieröle und andere Öle";
            case "GTU_04": return "GTU_04 – Tabakwaren und Zubehör";
            case "GTU_05": return "GTU_05 – Abfälle und Schrott";
            case "GTU_06": return "GTU_06 – elektronische Geräte und Teile";
            case "GTU_07": return "GTU_07 – Fahrzeuge und Teile";
            case "GTU_08": return "GTU_08 – Edelmetalle und unedle Metalle";
            case "GTU_09": return "GTU_09 – Arzneimittel und Medizinprodukte";
            case "GTU_10": return "GTU_10 – Gebäude, Bauwerke und Grundstücke";
            case "GTU_11": return "GTU_11 – Handel mit Treibhausgas-Emissionsrechten";
            case "GTU_12": return "GTU_12 – immaterielle Leistungen (Beratung, Buchhaltung, Recht, IT)";
            case "GTU_13": return "GTU_13 – Transport- und Lagerleistungen";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Transportart-Code in eine sprechende Bezeichnung.
    /// Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string Transportart(string? code)
    {
        // Codes are compared as exact strings after trimming. Anything not listed, including null,
        // falls to the default branch.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return "Seetransport";
            case "2": return "Schienentransport";
            case "3": return "Straßentransport";
            case "4": return "Lufttransport";
            case "5": return "Postsendung";
            case "7": return "Feste Transportanlagen";
            case "8": return "Binnenschifffahrt";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Übersetzt einen KSeF-Ladungsart-Code (Verpackungseinheit) in eine sprechende
    /// Bezeichnung. Unbekannte Codes werden unverändert übernommen.
    /// </summary>
    public static string Ladung(string? code)
    {
        // Codes 1 to 20 are compared as exact strings after trimming. A leading zero such as "04"
        // is returned unchanged.
        var wert = code?.Trim();
        switch (wert)
        {
            case "1": return "Ballon";
            case "2": return "Fass";
            case "3": return "Gasflasche";
            case "4": return "Karton";
            case "5": return "Kanister";
            case "6": return "Käfig";
            case "7": return "Container";
            case "8": return "Korb";
            case "9": return "Steige";
            case "10": return "Sammelverpackung";
            case "11": return "Paket";
            case "12": return "Gebinde";
            case "13": return "Palette";
            case "14": return "Behälter";
            case "15": return "Behälter für feste Massengüter";
            case "16": return "Behälter für flüssige Massengüter";
            case "17": return "Schachtel";
            case "18": return "Dose";
            case "19": return "Kiste";
            case "20": return "Sack";
            default: return wert ?? "";
        }
    }

    /// <summary>
    /// Wandelt eine polnische Mengeneinheit in einen UN/ECE-Recommendation-20-Code.
    /// Leere Texte liefern null; Leistungsangaben ergeben "Leistung", sonst unbekannte
    /// Texte werden getrimmt unverändert zurückgegeben.
    /// </summary>
    public static string? Einheit(string? text)
    {
        // Null, empty and whitespace-only units all return null, not an empty string.
        var schluessel = text?.Trim();
        if (string.IsNullOrEmpty(schluessel))
        {
            return null;
        }

        // Trailing dots and spaces are dropped for matching only, so "szt." finds "szt" and "usł."
        // counts as a service. The unknown fallback returns schluessel, so "Stk." comes back with
        // its dot.
        var vergleich = schluessel.TrimEnd('.', ' ').ToLowerInvariant();
        if (EinheitenTabelle.TryGetValue(vergleich, out var code))
        {
            return code;
        }

        // Service words are checked only after the table misses. They yield the German word
        // "Leistung", not a Recommendation 20 code.
        return vergleich is "usł" or "usl" or "usługa" or "usluga" or "usługi" ? "Leistung" : schluessel;
    }

    /// <summary>
    /// Übersetzt eine polnische Zeiteinheit ins Deutsche, mit Pluralform je nach Anzahl.
    /// Unbekannt bleibt der Originaltext erhalten.
    /// </summary>
    public static string Zeiteinheit(string? text, long anzahl)
    {
        var schluessel = text?.Trim() ?? "";
        // Only exactly 1 counts as singular. Zero and negative counts get the plural, e.g. 0 →
        // "Tage".
        var singular = anzahl == 1;
        // The Polish form does not decide the number: "dni" with anzahl 1 still gives "Tag".
        // Unknown text is returned trimmed but in its original case.
        return schluessel.ToLowerInvariant() switch
        {
            "dzień" or "dzien" or "dni" or "dzień roboczy" => singular ? "Tag" : "Tage",
            "tydzień" or "tydzien" or "tygodni" or "tygodnie" => singular ? "Woche" : "Wochen",
            "miesiąc" or "miesiac" or "miesiące" or "miesięcy" => singular ? "Monat" : "Monate",
            "rok" or "lat" or "lata" => singular ? "Jahr" : "Jahre",
            _ => schluessel
        };
    }

    /// <summary>
    /// Übersetzt ein polnisches Startereignis einer Zahlungsfrist ins Deutsche.
    /// Unbekannt bleibt der Originaltext erhalten.
    /// </summary>
    public static string Startereignis(string? text)
    {
        var schluessel = text?.Trim() ?? "";
        // Only the ends are trimmed and case is ignored. Phrases with doubled inner spaces or
        // other wording come back as given.
        return schluessel.ToLowerInvariant() switch
        {
            "otrzymanie faktury" or "data otrzymania faktury" => "Erhalt der Rechnung",
            "wystawienie faktury" or "data wystawienia faktury" or "data wystawienia" => "Rechnungsdatum",
            "dostawa" or "dostawa towaru" or "dostawa towarów" or "data dostawy" => "Lieferung",
            "odbiór" or "odbiór towaru" => "Abnahme",
            _ => schluessel
        };
    }

    /// <summary>
    /// Rechnungsart-Code, Name und Hinweis für jeden KSeF-Rechnungsart-Code.
    /// </summary>
    private static readonly FrozenDictionary<string, Rechnungsart> Rechnungsarten =
        new Dictionary<string, Rechnungsart>(StringComparer.OrdinalIgnoreCase)
        {
            ["VAT"] = new("380", "Rechnung", null),
            ["KOR"] = new("384", "Korrekturrechnung", "Korrekturrechnung (faktura korygująca)"),
            ["ZAL"] = new("386", "Vorauszahlungsrechnung",
                "Vorauszahlungsrechnung: dokumentiert den Erhalt einer Zahlung vor Ausführung der Leistung (faktura zaliczkowa)"),
            ["ROZ"] = new("380", "Rechnung",
                "Abrechnungsrechnung nach Vorauszahlung (faktura rozliczeniowa, Art. 106f Abs. 3 UStG-PL). Der Gesamtbetrag ist der noch zu zahlende Restbetrag."),
            ["UPR"] = new("380", "Rechnung",
                "Vereinfachte Rechnung (Art. 106e Abs. 5 Nr. 3 UStG-PL)"),
            ["KOR_ZAL"] = new("384", "Rechnungskorrektur",
                "Korrektur einer Vorauszahlungsrechnung (faktura korygująca fakturę zaliczkową)"),
            ["KOR_ROZ"] = new("384", "Rechnungskorrektur",
                "Korrektur einer Abrechnungsrechnung (faktura korygująca fakturę rozliczeniową, Art. 106f Abs. 3 UStG-PL)")
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Polnische Einheitensymbole und ihre UN/ECE-Recommendation-20-Codes.
    /// </summary>
    private static readonly FrozenDictionary<string, string> EinheitenTabelle =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["szt"] = "H87", ["sztuka"] = "H87", ["sztuki"] = "H87", ["sztuk"] = "H87", ["pcs"] = "H87", ["ea"] = "H87",
            ["kpl"] = "SET", ["komplet"] = "SET", ["zestaw"] = "SET",
            ["para"] = "PR", ["par"] = "PR", ["pary"] = "PR",
            ["opak"] = "XPK", ["opakowanie"] = "XPK", ["karton"] = "XBX", ["pal"] = "XPX", ["paleta"] = "XPX",
            ["ryczałt"] = "LS", ["ryczalt"] = "LS",
            ["godz"] = "HUR", ["godzina"] = "HUR", ["godziny"] = "HUR", ["h"] = "HUR",
            ["rbh"] = "LH", ["r-g"] = "LH", ["roboczogodzina"] = "LH",
            ["dzień"] = "DAY", ["dzien"] = "DAY", ["dni"] = "DAY", ["doba"] = "DAY",
            ["tydzień"] = "WEE", ["tydzien"] = "WEE",
            ["m-c"] = "MON", ["mc"] = "MON", ["miesiąc"] = "MON", ["miesiac"] = "MON", ["mies"] = "MON",
            ["kg"] = "KGM", ["g"] = "GRM", ["t"] = "TNE", ["tona"] = "TNE", ["ton"] = "TNE",
            ["m"] = "MTR", ["mb"] = "MTR", ["metr"] = "MTR", ["km"] = "KMT",
            ["m2"] = "MTK", ["m²"] = "MTK", ["m kw"] = "MTK",
            ["m3"] = "MTQ", ["m³"] = "MTQ", ["m sześc"] = "MTQ", ["l"] = "LTR", ["litr"] = "LTR", ["litry"] = "LTR",
            ["kwh"] = "KWH", ["mwh"] = "MWH"
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kategorie holds the letter codes assigned in Satz (S, Z, K, G, E, AE, O). Satz is a
    /// percentage such as 23 for 23 %, or null where the category carries no rate. Hinweis is null
    /// for the plain standard rates.
    /// </summary>
    internal sealed record Steuersatz(string Kategorie, decimal? Satz, string? Hinweis);

    /// <summary>
    /// ArtCode is one of 380, 384 or 386 as set in Rechnungsarten or in the fallback of Art.
    /// Hinweis is null only for VAT and for an empty input code.
    /// </summary>
    internal sealed record Rechnungsart(string ArtCode, string Name, string? Hinweis);
}
