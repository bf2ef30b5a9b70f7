namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Die Summen der Rechnung.
/// </summary>
public sealed class Summen
{
    /// <summary>
    /// BT-106 — die Summe der Nettobeträge aller Positionen.
    /// </summary>
    public decimal? Positionen { get; set; }

    /// <summary>
    /// BT-107 — die Summe der Beträge der Abschläge auf Rechnungsebene.
    /// </summary>
    public decimal? Abschlaege { get; set; }

    /// <summary>
    /// BT-108 — die Summe der Beträge der Zuschläge auf Rechnungsebene.
    /// </summary>
    public decimal? Zuschlaege { get; set; }

    /// <summary>
    /// BT-109 — der Gesamtbetrag der Rechnung ohne Umsatzsteuer.
    /// </summary>
    public decimal? Netto { get; set; }

    /// <summary>
    /// BT-110 — der Gesamtbetrag der Umsatzsteuer.
    /// </summary>
    public decimal? Steuer { get; set; }

    /// <summary>
    /// BT-111 — der Steuerbetrag in der Steuerwährung, sollte diese von der Rechnungswährung abweichen.
    /// </summary>
    public decimal? SteuerInSteuerwaehrung { get; set; }

    /// <summary>
    /// BT-112 — der Gesamtbetrag der Rechnung einschließlich Umsatzsteuer.
    /// </summary>
    public decimal? Brutto { get; set; }

    /// <summary>
    /// BT-113 — der bereits gezahlte Vorauszahlungsbetrag.
    /// </summary>
    public decimal? Vorauszahlung { get; set; }

    /// <summary>
    /// Ein einbehaltener Betrag.
    /// </summary>
    public decimal? Einbehalt { get; set; }

    /// <summary>
    /// BT-114 — der Rundungsbetrag.
    /// </summary>
    public decimal? Rundung { get; set; }

    /// <summary>
    /// BT-115 — der fällige Zahlbetrag.
    /// </summary>
    public decimal? Zahlbetrag { get; set; }
}
