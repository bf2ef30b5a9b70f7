namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine Zeile der Aufgliederung der Umsatzsteuer (BG-23), je Kategorie und Satz.
/// </summary>
public sealed class Steuerzeile
{
    /// <summary>
    /// BT-121 — der Code des Grundes der Befreiung von der Umsatzsteuer.
    /// </summary>
    public string? BefreiungsCode { get; set; }

    /// <summary>
    /// Die Steuerart, etwa VAT.
    /// </summary>
    public string? Steuerart { get; set; }

    /// <summary>
    /// BT-118 — der Code der Umsatzsteuerkategorie.
    /// </summary>
    public string Kategorie { get; set; } = "S";

    /// <summary>
    /// BT-119 — der Umsatzsteuersatz in Prozent der Kategorie.
    /// </summary>
    public decimal? Satz { get; set; }

    /// <summary>
    /// BT-116 — der Nettobetrag, auf den der Satz angewendet wird.
    /// </summary>
    public decimal Basis { get; set; }

    /// <summary>
    /// BT-117 — der Steuerbetrag dieser Zeile.
    /// </summary>
    public decimal Betrag { get; set; }

    /// <summary>
    /// BT-120 — der Text, der den Grund der Steuerbefreiung erläutert.
    /// </summary>
    public string? Befreiungsgrund { get; set; }
}
