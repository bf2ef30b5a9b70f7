namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Der vereinbarte Zahlungsweg für den Rechnungsbetrag, mit den für die Ausführung nötigen Angaben.
/// </summary>
public sealed class Zahlung
{
    /// <summary>
    /// BT-81 — der Code aus der UNTDID-Tabelle 4461, der die Zahlungsweise nennt.
    /// 58 ist eine SEPA-Überweisung.
    /// </summary>
    public string? ArtCode { get; set; }

    /// <summary>
    /// BT-82 — die Bedeutung des Codes, als Freitext.
    /// </summary>
    public string? ArtText { get; set; }

    /// <summary>
    /// BT-83 — der Verwendungszweck.
    /// </summary>
    public string? Verwendungszweck { get; set; }

    /// <summary>
    /// BT-20 — die Zahlungsbedingungen als Text.
    /// </summary>
    public string? Bedingungen { get; set; }

    /// <summary>
    /// BT-87 — die Nummer der Zahlungskarte.
    /// </summary>
    public string? KartenNummer { get; set; }

    /// <summary>
    /// BT-88 — der Name des Karteninhabers.
    /// </summary>
    public string? KartenInhaber { get; set; }

    /// <summary>
    /// BT-89 — die Kennung des Lastschriftmandats.
    /// </summary>
    public string? Mandat { get; set; }

    /// <summary>
    /// BT-90 — die Gläubiger-Identifikationsnummer.
    /// </summary>
    public string? GlaeubigerId { get; set; }

    /// <summary>
    /// BT-91 — das Konto, von dem die Lastschrift eingezogen wird.
    /// </summary>
    public string? Lastschriftkonto { get; set; }

    /// <summary>
    /// BG-17 — die Bankverbindungen, auf die bezahlt werden soll.
    /// </summary>
    public List<Bankkonto> Konten { get; set; } = [];

    /// <summary>
    /// Die Skontoangaben als Text.
    /// </summary>
    public List<string> Skonto { get; set; } = [];
}

/// <summary>
/// Eine Bankverbindung, auf die überwiesen werden soll.
/// </summary>
public sealed record Bankkonto(string? Iban, string? Inhaber, string? Bic);
