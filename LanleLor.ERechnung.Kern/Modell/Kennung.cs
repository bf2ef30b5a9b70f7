namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine angegebene Kennung mit zugehörigem Schema.
/// </summary>
public sealed record Kennung(string Wert, string? Schema);
