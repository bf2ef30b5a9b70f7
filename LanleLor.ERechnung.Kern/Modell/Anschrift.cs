namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine Anschrift. Alle Felder sind freie Textfelder und können unabhängig
/// voneinander belegt werden.
/// </summary>
public sealed class Anschrift
{
    /// <summary>
    /// BT-35 / BT-50 — die erste Zeile der Anschrift.
    /// </summary>
    public string? Zeile1 { get; set; }

    /// <summary>
    /// BT-36 / BT-51 — die zweite Zeile der Anschrift.
    /// </summary>
    public string? Zeile2 { get; set; }

    /// <summary>
    /// BT-162 / BT-163 — die dritte Zeile der Anschrift.
    /// </summary>
    public string? Zeile3 { get; set; }

    /// <summary>
    /// BT-38 / BT-53 — die Postleitzahl.
    /// </summary>
    public string? Plz { get; set; }

    /// <summary>
    /// BT-37 / BT-52 — der Ort.
    /// </summary>
    public string? Ort { get; set; }

    /// <summary>
    /// BT-39 / BT-54 — die Region bzw. das Bundesland.
    /// </summary>
    public string? Region { get; set; }

    /// <summary>
    /// BT-40 / BT-55 — der Ländercode (ISO 3166-1 Alpha-2).
    /// </summary>
    public string? Land { get; set; }

    /// <summary>
    /// Ob die Anschrift keinerlei Angaben enthält.
    /// </summary>
    public bool IstLeer => string.IsNullOrWhiteSpace(Zeile1 + Zeile2 + Zeile3 + Plz + Ort + Region + Land);
}
