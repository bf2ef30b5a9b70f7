namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Das Liefer- oder Leistungsziel.
/// </summary>
public sealed class Lieferung
{
    /// <summary>
    /// BT-70 — der Name des Empfängers der Lieferung.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// BT-71 — die Kennung des Lieferorts.
    /// </summary>
    public Kennung? Ort { get; set; }

    /// <summary>
    /// BG-15 — die Lieferanschrift.
    /// </summary>
    public Anschrift? Anschrift { get; set; }

    /// <summary>
    /// BT-72 — das tatsächliche Lieferdatum.
    /// </summary>
    public DateOnly? Datum { get; set; }
}
