namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Ein sichtbarer Hinweis zur geladenen Rechnung, etwa das Ergebnis der Signaturprüfung.
/// </summary>
public sealed record Hinweis(HinweisArt Art, string Text);
