namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Die Angaben zum Mitarbeiterkontakt einer Partei.
/// </summary>
public sealed class Kontakt
{
    /// <summary>
    /// BT-41 / BT-56 — der Name der Kontaktperson oder Abteilung.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// BT-42 / BT-57 — die Telefonnummer.
    /// </summary>
    public string? Telefon { get; set; }

    /// <summary>
    /// BT-43 / BT-58 — die E-Mail-Adresse.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Ob der Kontakt überhaupt keine Angaben enthält.
    /// </summary>
    public bool IstLeer => string.IsNullOrWhiteSpace(Name + Telefon + Email);
}
