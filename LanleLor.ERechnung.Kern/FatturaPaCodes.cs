/*
 * Turns FatturaPA code values into German display text and maps some codes onto other code values.
 * Seven frozen, case-insensitive tables feed one shared lookup, which trims the input, returns ""
 * for blank input and hands unknown codes back unchanged. Public wrappers bind that lookup to one
 * table each, and MitCode joins a code with the text from any such wrapper. Rechnungsart,
 * NaturaKategorie and Zahlungsart use switches on trimmed, upper-cased codes instead, each with a
 * fixed fallback. The only state is read-only and built once when the type is initialised, so
 * callers need no particular call order.
 */
using System.Collections.Frozen;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Übersetzung der FatturaPA-Codes in Klartext. Unbekannte Codes werden unverändert zurückgegeben.
/// </summary>
internal static class FatturaPaCodes
{
    /// <summary>
    /// Builds each lookup table with OrdinalIgnoreCase, so "td01" finds the same entry as "TD01";
    /// the tables never need upper-cased input.
    /// </summary>
    private static FrozenDictionary<string, string> Tabelle(params (string Code, string Text)[] eintraege) =>
        eintraege.ToFrozenDictionary(e => e.Code, e => e.Text, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Document-type codes; Rechnungsart switches on these same codes independently, so a code
    /// added here also needs an arm there or it falls to "380".
    /// </summary>
    private static readonly FrozenDictionary<string, string> TipoDocumentoTabelle = Tabelle(
        ("TD01", "Rechnung"),
        ("TD02", "Anzahlung auf Rechnung"),
        ("TD03", "Anzahlung auf Honorarnote"),
        ("TD04", "Gutschrift"),
        ("TD05", "Belastungsanzeige"),
        ("TD06", "Honorarnote"),
        ("TD07", "Vereinfachte Rechnung"),
        ("TD08", "Vereinfachte Gutschrift"),
        ("TD09", "Vereinfachte Belastungsanzeige"),
        ("TD16", "Integration einer Rechnung mit Reverse Charge im Inland"),
        ("TD17", "Integration oder Selbstrechnung für Dienstleistungen aus dem Ausland"),
        ("TD18", "Integration für innergemeinschaftlichen Erwerb von Waren"),
        ("TD19", "Integration oder Selbstrechnung für Warenbezug nach Art. 17 Abs. 2 DPR 633/72"),
        ("TD20", "Selbstrechnung zur Regularisierung und Ergänzung von Rechnungen"),
        ("TD21", "Selbstrechnung bei Überschreitung der Ausfuhrgrenze (Splafonamento)"),
        ("TD22", "Entnahme von Waren aus dem Umsatzsteuerlager"),
        ("TD23", "Entnahme von Waren aus dem Umsatzsteuerlager mit Entrichtung der Steuer"),
        ("TD24", "Rechnung für aufgeschobene Lieferungen (Art. 21 Abs. 4 Buchst. a)"),
        ("TD25", "Rechnung für aufgeschobene Lieferungen (Art. 21 Abs. 4 dritter Satz Buchst. b)"),
        ("TD26", "Veräußerung abschreibungsfähiger Wirtschaftsgüter und interne Übertragungen (Art. 36 DPR 633/72)"),
        ("TD27", "Rechnung für Eigenverbrauch oder unentgeltliche Abgabe ohne Rückbelastung"),
        ("TD28", "Käufe aus San Marino mit Umsatzsteuer (Papierrechnung)"),
        ("TD29", "Meldung wegen unterlassener oder fehlerhafter Rechnungsstellung"));

    /// <summary>
    /// Includes both the bare groups ("N2", "N3", "N6") and their sub-codes, so a bare group code
    /// also gets text instead of coming back unchanged.
    /// </summary>
    private static readonly FrozenDictionary<string, string> NaturaTabelle = Tabelle(
        ("N1", "Von der Bemessungsgrundlage ausgenommen (Art. 15 DPR 633/72)"),
        ("N2", "Nicht steuerbar"),
        ("N2.1", "Nicht steuerbar nach Art. 7 bis 7-septies DPR 633/72"),
        ("N2.2", "Nicht steuerbar, andere Fälle"),
        ("N3", "Nicht steuerpflichtig"),
        ("N3.1", "Nicht steuerpflichtig, Ausfuhren"),
        ("N3.2", "Nicht steuerpflichtig, innergemeinschaftliche Lieferungen"),
        ("N3.3", "Nicht steuerpflichtig, Lieferungen nach San Marino"),
        ("N3.4", "Nicht steuerpflichtig, Umsätze, die Ausfuhren gleichgestellt sind"),
        ("N3.5", "Nicht steuerpflichtig, aufgrund von Absichtserklärungen"),
        ("N3.6", "Nicht steuerpflichtig, sonstige Umsätze ohne Einfluss auf den Ausfuhrschwellenwert"),
        ("N4", "Steuerbefreit"),
        ("N5", "Margenbesteuerung, Umsatzsteuer nicht gesondert ausgewiesen"),
        ("N6", "Steuerschuldnerschaft des Leistungsempfängers (Reverse Charge)"),
        ("N6.1", "Reverse Charge, Abgabe von Schrott und anderen Recyclingmaterialien"),
        ("N6.2", "Reverse Charge, Abgabe von Gold und Silber sowie gebrauchtem Goldschmuck"),
        ("N6.3", "Reverse Charge, Subunternehmerleistungen im Baugewerbe"),
        ("N6.4", "Reverse Charge, Veräußerung von Gebäuden"),
        ("N6.5", "Reverse Charge, Abgabe von Mobiltelefonen"),
        ("N6.6", "Reverse Charge, Abgabe von Elektronikprodukten"),
        ("N6.7", "Reverse Charge, Leistungen im Baugewerbe und verwandten Sektoren"),
        ("N6.8", "Reverse Charge, Umsätze im Energiesektor"),
        ("N6.9", "Reverse Charge, sonstige Fälle"),
        ("N7", "Umsatzsteuer in einem anderen EU-Staat entrichtet (One-Stop-Shop)"));

    /// <summary>
    /// Payment-method codes; Zahlungsart maps only some of these, and the rest, such as "MP06" or
    /// "MP22", end in its "ZZZ" fallback.
    /// </summary>
    private static readonly FrozenDictionary<string, string> ModalitaTabelle = Tabelle(
        ("MP01", "Bargeld"),
        ("MP02", "Scheck"),
        ("MP03", "Bankscheck"),
        ("MP04", "Bargeld bei der Staatskasse"),
        ("MP05", "Banküberweisung"),
        ("MP06", "Wechsel"),
        ("MP07", "Bankzahlschein"),
        ("MP08", "Zahlungskarte"),
        ("MP09", "RID (Lastschrift)"),
        ("MP10", "RID für Versorgungsleistungen"),
        ("MP11", "Beschleunigtes RID"),
        ("MP12", "RIBA (Inkasso per Bankquittung)"),
        ("MP13", "MAV (Zahlung per Mitteilung)"),
        ("MP14", "Quittung der Steuerbehörde"),
        ("MP15", "Umbuchung auf Sonderbuchführungskonten"),
        ("MP16", "Bankeinzug"),
        ("MP17", "Posteinzug"),
        ("MP18", "Postzahlschein"),
        ("MP19", "SEPA-Lastschrift"),
        ("MP20", "SEPA-Lastschrift CORE"),
        ("MP21", "SEPA-Lastschrift B2B"),
        ("MP22", "Einbehalt von bereits eingezogenen Beträgen"),
        ("MP23", "PagoPA"));

    /// <summary>
    /// Payment-terms codes, read through Bedingungen.
    /// </summary>
    private static readonly FrozenDictionary<string, string> BedingungenTabelle = Tabelle(
        ("TP01", "Ratenzahlung"),
        ("TP02", "Vollständige Zahlung"),
        ("TP03", "Anzahlung"));

    /// <summary>
    /// Tax-regime codes, read through Regime; there is no "RF03" entry, so that code is returned
    /// unchanged.
    /// </summary>
    private static readonly FrozenDictionary<string, string> RegimeTabelle = Tabelle(
        ("RF01", "Ordentliches Regime"),
        ("RF02", "Kleinstunternehmer (Contribuenti minimi)"),
        ("RF04", "Landwirtschaft und verbundene Tätigkeiten, Fischerei"),
        ("RF05", "Verkauf von Salz und Tabak"),
        ("RF06", "Verkauf von Zündhölzern"),
        ("RF07", "Verlagswesen"),
        ("RF08", "Öffentliche Telefondienste"),
        ("RF09", "Wiederverkauf von Fahrausweisen und Parkscheinen"),
        ("RF10", "Unterhaltung, Spiele und sonstige Tätigkeiten nach dem Tarif zum DPR 640/72"),
        ("RF11", "Reisebüros und Fremdenverkehr"),
        ("RF12", "Urlaub auf dem Bauernhof (Agriturismo)"),
        ("RF13", "Haustürverkäufe"),
        ("RF14", "Wiederverkauf von Gebrauchtwaren, Kunstgegenständen und Antiquitäten"),
        ("RF15", "Versteigerungsagenturen für Kunstgegenstände, Antiquitäten und Sammlerstücke"),
        ("RF16", "Umsatzsteuer nach vereinnahmten Entgelten (öffentliche Verwaltung)"),
        ("RF17", "Umsatzsteuer nach vereinnahmten Entgelten"),
        ("RF18", "Sonstiges"),
        ("RF19", "Pauschalregime (Regime forfettario)"),
        ("RF20", "Grenzüberschreitendes Umsatzsteuer-Franchise-Regime (Kleinunternehmer)"));

    /// <summary>
    /// Withholding codes, read through Ritenuta.
    /// </summary>
    private static readonly FrozenDictionary<string, string> RitenutaTabelle = Tabelle(
        ("RT01", "Quellensteuer natürliche Personen"),
        ("RT02", "Quellensteuer juristische Personen"),
        ("RT03", "Beitrag INPS"),
        ("RT04", "Beitrag ENASARCO"),
        ("RT05", "Beitrag ENPAM"),
        ("RT06", "Sonstiger Vorsorgebeitrag"));

    /// <summary>
    /// Codes read through Cassa.
    /// </summary>
    private static readonly FrozenDictionary<string, string> CassaTabelle = Tabelle(
        ("TC01", "Rentenkasse der Rechtsanwälte (Cassa Forense)"),
        ("TC02", "Rentenkasse der Wirtschaftsprüfer und Steuerberater (Dottori Commercialisti)"),
        ("TC03", "Rentenkasse der Geometer"),
        ("TC04", "Rentenkasse der freiberuflichen Ingenieure und Architekten"),
        ("TC05", "Rentenkasse der Notare"),
        ("TC06", "Rentenkasse der Buchhalter und Handelssachverständigen"),
        ("TC07", "ENASARCO (Handelsvertreter)"),
        ("TC08", "ENPACL (Arbeitsrechtsberater)"),
        ("TC09", "ENPAM (Ärzte)"),
        ("TC10", "ENPAF (Apotheker)"),
        ("TC11", "ENPAV (Tierärzte)"),
        ("TC12", "ENPAIA (Angestellte der Landwirtschaft)"),
        ("TC13", "Vorsorgefonds der Angestellten von Speditions- und Schifffahrtsagenturen"),
        ("TC14", "INPGI (Journalisten)"),
        ("TC15", "ONAOSI (Waisen von Gesundheitsberufen)"),
        ("TC16", "CASAGIT (Zusatzversicherung der Journalisten)"),
        ("TC17", "EPPI (Industriesachverständige)"),
        ("TC18", "EPAP (mehrere Berufsgruppen)"),
        ("TC19", "ENPAB (Biologen)"),
        ("TC20", "ENPAPI (Pflegeberufe)"),
        ("TC21", "ENPAP (Psychologen)"),
        ("TC22", "INPS"));

    /// <summary>
    /// Shared lookup behind every single-table wrapper: blank gives "", a known code gives its
    /// text, and an unknown code gives the trimmed code back.
    /// </summary>
    private static string Nachschlagen(FrozenDictionary<string, string> tabelle, string? code)
    {
        // Null, empty and whitespace-only input all yield "" instead of throwing, so callers can
        // pass optional fields straight through.
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Trimming first lets " TD01 " match; an unknown " TD99 " comes back as "TD99", trimmed
        // but with its original casing.
        var bereinigt = code.Trim();
        // Returning the code itself on a miss is what MitCode relies on to tell a translated code
        // from an untranslated one.
        return tabelle.TryGetValue(bereinigt, out var text) ? text : bereinigt;
    }

    /// <summary>
    /// Each wrapper has the Func&lt;string, string&gt; shape MitCode expects, so it can be passed
    /// as the text argument.
    /// </summary>
    public static string TipoDocumento(string? code) => Nachschlagen(TipoDocumentoTabelle, code);
    public static string Natura(string? code) => Nachschlagen(NaturaTabelle, code);
    public static string Modalita(string? code) => Nachschlagen(ModalitaTabelle, code);
    public static string Bedingungen(string? code) => Nachschlagen(BedingungenTabelle, code);
    public static string Regime(string? code) => Nachschlagen(RegimeTabelle, code);
    public static string Ritenuta(string? code) => Nachschlagen(RitenutaTabelle, code);
    public static string Cassa(string? code) => Nachschlagen(CassaTabelle, code);

    /// <summary>"MP05 – Banküberweisung", oder nur der Code, wenn er sich nicht übersetzen lässt.</summary>
    public static string MitCode(string? code, Func<string, string> text)
    {
        // Null becomes "", so the delegate below is still called with "" and must accept an empty
        // string; the table wrappers return "" for it.
        var bereinigt = code?.Trim() ?? "";
        // Example: " mp05 " trims to "mp05", the case-insensitive lookup gives "Banküberweisung",
        // and the result is "mp05 – Banküberweisung", keeping the caller's casing.
        var klartext = text(bereinigt);
        // An unknown code makes the lookup echo it, so klartext equals bereinigt and only the bare
        // code is returned instead of "X – X".
        return bereinigt.Length == 0
            ? ""
            : klartext == bereinigt ? bereinigt : $"{bereinigt} – {klartext}";
    }

    /// <summary>Rechnungsart zur Dokumentenart:
    /// "386" für Anzahlungen,
    /// "381" für Gutschriften,
    /// "383" für Belastungsanzeigen,
    /// "389" für Integrationen und Selbstrechnungen,
    /// sonst "380"; null, wenn keine Dokumentenart angegeben ist.</summary>
    public static string? Rechnungsart(string? tipoDocumento) => (tipoDocumento?.Trim().ToUpperInvariant()) switch
    {
        null or "" => null,
        "TD01" or "TD06" or "TD26" or "TD07"
        or "TD27" or "TD22" or "TD23" or "TD24" or "TD25" or "TD28" or "TD29"
            => "380",
        "TD02" or "TD03" => "386",
        "TD04" or "TD08" => "381",
        "TD05" or "TD09" => "383",
        "TD16" or "TD17" or "TD18" or "TD19" or "TD20" or "TD21"
            => "389",
        _ => "380"
    };

    /// <summary>Mehrwertsteuertyp aus der Natura:
    /// "N6.*" → "AE"; "N3.1" → "G"; "N3.2" → "K"; "N1","N2","N7" → "O"; sonst "E".</summary>
    public static string NaturaKategorie(string? natura)
    {
        // Null and blank become "", which matches no prefix and so yields "E".
        var code = natura?.Trim().ToUpperInvariant() ?? "";
        // Checked before the switch, so "N6" and every "N6.x" give "AE" regardless of sub-code.
        if (code.StartsWith("N6", StringComparison.Ordinal)) return "AE";
        // Only "N3.1" and "N3.2" have their own results; "N3", "N3.3" to "N3.6", "N4" and "N5"
        // fall through to "E", while any code starting with "N1", "N2" or "N7", such as "N2.1",
        // gives "O".
        return code switch
        {
            "N3.1" => "G",
            "N3.2" => "K",
            _ => code.StartsWith("N1", StringComparison.Ordinal)
                 || code.StartsWith("N2", StringComparison.Ordinal)
                 || code.StartsWith("N7", StringComparison.Ordinal)
                 ? "O"
                 : "E"
        };
    }
    /// <summary>
    /// Two-letter country prefixes tested against the start of the IBAN in Zahlungsart; the set
    /// ignores case, so "de" matches "DE".
    /// </summary>
    private static readonly FrozenSet<string> SepaLaender = FrozenSet.ToFrozenSet(
        ["AD", "AT", "BE", "BG", "CH", "CY", "CZ", "DE", "DK", "EE", "ES", "FI",
         "FR", "GB", "GI", "GR", "HR", "HU", "IE", "IS", "IT", "LI", "LT", "LU",
         "LV", "MC", "MT", "NL", "NO", "PL", "PT", "RO", "SE", "SI", "SK", "SM", "VA"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Zahlungsmittelcode zur Zahlungsart; Überweisungen auf ein Konto
    /// in einem SEPA-Land werden zu "58".</summary>
    public static string Zahlungsart(string? modalita, string? iban) => (modalita?.Trim().ToUpperInvariant()) switch
    {
        "MP01" or "MP04" => "10",
        "MP02" or "MP03" => "20",
        "MP05"
            => iban?.Trim() is not { Length: >= 2 } wert
                || !SepaLaender.Contains(wert[..2])
               ? "30"
               : "58",
        "MP08" => "48",
        "MP11" or "MP09" or "MP10" or "MP16" or "MP17" => "49",
        "MP21" or "MP19" or "MP20" => "59",
        "MP23" => "68",
        _ => "ZZZ"
    };
}
