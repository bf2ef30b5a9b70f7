namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine auf der Rechnung ausgewiesene Zahlung an einen Dritten.
/// </summary>
public sealed record Drittzahlung(string? Art, decimal Betrag, string? Beschreibung);
