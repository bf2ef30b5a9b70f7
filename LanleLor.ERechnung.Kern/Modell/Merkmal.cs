namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Ein frei belegbares Merkmal.
/// </summary>
/// <param name="Name">BT-160 — der Name des Merkmals.</param>
/// <param name="Wert">BT-161 — der Wert des Merkmals.</param>
public sealed record Merkmal(string Name, string Wert);
