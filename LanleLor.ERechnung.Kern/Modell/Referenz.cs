namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>Fachliche Referenz auf ein Beleg- oder Auftragsdokument.</summary>
public sealed record Referenz(string Nummer, DateOnly? Datum = null);
