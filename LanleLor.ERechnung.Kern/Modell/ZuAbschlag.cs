namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Ein auf der Rechnung oder an einer Position hängender Abschlag oder Zuschlag.
/// </summary>
public sealed class ZuAbschlag
{
    /// <summary>
    /// Ob der Posten einen Zuschlag bedeutet (true) oder einen Abschlag (false).
    /// </summary>
    public bool IstZuschlag { get; set; }

    /// <summary>
    /// BT-92 / BT-99 — der Betrag des Abschlags bzw. Zuschlags ohne Umsatzsteuer.
    /// </summary>
    public decimal Betrag { get; set; }

    /// <summary>
    /// BT-93 / BT-100 — der Wert, auf den der Prozentsatz angewendet wird.
    /// </summary>
    public decimal? Basis { get; set; }

    /// <summary>
    /// BT-94 / BT-101 — der Prozentsatz, mit dem die Basis multipliziert wird, um den Betrag zu errechnen.
    /// </summary>
    public decimal? Prozent { get; set; }

    /// <summary>
    /// BT-95 / BT-102 — der Code aus der UNTDID-Tabelle 5305, der die auf den Abschlag bzw. Zuschlag anzuwendende
    /// Steuerkategorie nennt.
    /// </summary>
    public string? SteuerKategorie { get; set; }

    /// <summary>
    /// BT-96 / BT-103 — der Umsatzsteuersatz der anzuwendenden Umsatzsteuerkategorie in Prozent.
    /// </summary>
    public decimal? SteuerSatz { get; set; }

    /// <summary>
    /// BT-97 / BT-104 — der Grund des Abschlags bzw. Zuschlags, als Freitext.
    /// </summary>
    public string? Grund { get; set; }

    /// <summary>
    /// BT-98 / BT-105 — der Code des Grundes des Abschlags bzw. Zuschlags.
    /// </summary>
    public string? GrundCode { get; set; }
}
