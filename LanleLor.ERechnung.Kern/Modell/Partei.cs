namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine Partei auf der Rechnung, etwa der Verkäufer oder der Käufer.
/// </summary>
public sealed class Partei
{
    /// <summary>
    /// BT-29 bzw. BT-46 — die Kennungen der Partei, je mit ihrem Schema.
    /// </summary>
    public List<Kennung> Kennungen { get; set; } = [];

    /// <summary>
    /// BT-27 bzw. BT-44 — der Name, unter dem der Geschäftsbetrieb bekannt ist.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// BT-28 bzw. BT-45 — zusätzlicher Name des Geschäftsbetriebs.
    /// </summary>
    public string? Handelsname { get; set; }

    /// <summary>
    /// BT-31 bzw. BT-48 — die Umsatzsteuer-Identifikationsnummer der Partei.
    /// </summary>
    public string? UStIdNr { get; set; }

    /// <summary>
    /// BT-32 — die nach nationalem Recht vergebene Steuernummer.
    /// </summary>
    public string? Steuernummer { get; set; }

    /// <summary>
    /// BT-30 bzw. BT-47 — die Registernummer der Partei.
    /// </summary>
    public string? Registernummer { get; set; }

    /// <summary>
    /// BT-33 — weitere rechtliche Angaben, etwa die Rechtsform des Unternehmens.
    /// </summary>
    public string? Rechtsform { get; set; }

    /// <summary>
    /// BT-34 bzw. BT-49 — die Adresse, die dieser Partei für elektronische
    /// Rechnungen zur Verfügung steht.
    /// </summary>
    public string? ElektronischeAdresse { get; set; }

    /// <summary>
    /// Das Schema der elektronischen Adresse.
    /// </summary>
    public string? ElektronischeAdresseSchema { get; set; }

    /// <summary>
    /// BG-5 bzw. BG-8 — die Anschrift der Partei.
    /// </summary>
    public Anschrift? Anschrift { get; set; }

    /// <summary>
    /// BG-6 bzw. BG-9 — die Angaben zum Kontakt der Partei.
    /// </summary>
    public Kontakt? Kontakt { get; set; }
}
