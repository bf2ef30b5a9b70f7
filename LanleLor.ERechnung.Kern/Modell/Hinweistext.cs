namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>Fachlicher Textbaustein innerhalb einer ZUGFeRD- oder XRechnung-Instanz.</summary>
public sealed record Hinweistext(string Text, string? Thema = null);
