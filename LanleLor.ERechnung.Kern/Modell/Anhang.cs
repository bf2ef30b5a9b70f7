namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Ein Anhang zur Rechnung — eine belegende Unterlage, entweder mit
/// eingebettetem Inhalt oder als Verweis auf eine externe Adresse.
/// </summary>
public sealed record Anhang(
    string Dateiname,
    string? MimeTyp,
    string? Beschreibung,
    byte[] Inhalt,
    string? ExterneUri)
{
    /// <summary>
    /// BT-122 — die Kennung der belegenden Unterlage.
    /// </summary>
    public string? Kennung { get; init; }
}
