namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine einzelne Rechnungsposition.
/// </summary>
public sealed class Position
{
    /// <summary>
    /// BT-126 — die Kennung der Position auf der Rechnung.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// BT-127 — ein freier Vermerk zur Position.
    /// </summary>
    public string? Notiz { get; set; }

    /// <summary>
    /// BT-128 — eine Objektkennung zur Position.
    /// </summary>
    public Kennung? Objektkennung { get; set; }

    /// <summary>
    /// BT-132 — die Nummer der zugehörigen Position in der Bestellung des Käufers.
    /// </summary>
    public string? Bestellposition { get; set; }

    /// <summary>
    /// BT-133 — die Buchungsreferenz des Käufers für diese Position.
    /// </summary>
    public string? Kontierung { get; set; }

    /// <summary>
    /// BT-129 — die in Rechnung gestellte Menge der Erzeugnisse bzw. Leistungen.
    /// </summary>
    public decimal Menge { get; set; }

    /// <summary>
    /// BT-130 — die Maßeinheit der in Rechnung gestellten Menge.
    /// </summary>
    public string? Einheit { get; set; }

    /// <summary>
    /// BT-131 — der Nettobetrag der Position (einschließlich Abschlägen
    /// und Zuschlägen, ohne Umsatzsteuer).
    /// </summary>
    public decimal Betrag { get; set; }

    /// <summary>
    /// BT-134 — der erste Tag des Zeitraums, in dem die Leistung erbracht wurde.
    /// </summary>
    public DateOnly? ZeitraumVon { get; set; }

    /// <summary>
    /// BT-135 — der letzte Tag des Zeitraums, in dem die Leistung erbracht wurde.
    /// </summary>
    public DateOnly? ZeitraumBis { get; set; }

    /// <summary>
    /// BT-146 — der Netto-Einheitenpreis.
    /// </summary>
    public decimal Preis { get; set; }

    /// <summary>
    /// BT-148 — der Brutto-Einheitenpreis.
    /// </summary>
    public decimal? Bruttopreis { get; set; }

    /// <summary>
    /// BT-147 — der Nachlass auf den Einheitenpreis.
    /// </summary>
    public decimal? Preisnachlass { get; set; }

    /// <summary>
    /// BT-149 — die Menge, auf die der Einheitenpreis (BT-146) bezogen ist.
    /// </summary>
    public decimal? Basismenge { get; set; }

    /// <summary>
    /// BT-150 — die Maßeinheit der Basismenge.
    /// </summary>
    public string? BasismengeEinheit { get; set; }

    /// <summary>
    /// BT-152 — der Umsatzsteuersatz der Position in Prozent.
    /// </summary>
    public decimal? SteuerSatz { get; set; }

    /// <summary>
    /// BT-153 — der Name des Erzeugnisses bzw. der Leistung.
    /// </summary>
    public string? Bezeichnung { get; set; }

    /// <summary>
    /// BT-154 — die Beschreibung des Erzeugnisses bzw. der Leistung.
    /// </summary>
    public string? Beschreibung { get; set; }

    /// <summary>
    /// BT-155 — die Artikelnummer des Verkäufers.
    /// </summary>
    public string? ArtikelnrVerkaeufer { get; set; }

    /// <summary>
    /// BT-156 — die Artikelnummer des Käufers.
    /// </summary>
    public string? ArtikelnrKaeufer { get; set; }

    /// <summary>
    /// BT-157 — die standardisierte Kennung des Erzeugnisses bzw. der Leistung.
    /// </summary>
    public Kennung? Standardkennung { get; set; }

    /// <summary>
    /// BT-158 — die Klassifizierungen des Erzeugnisses bzw. der Leistung.
    /// </summary>
    public List<Kennung> Klassifizierungen { get; set; } = [];

    /// <summary>
    /// BT-160 / BT-161 — die freien Merkmale der Position (Hersteller,
    /// Farbe, etc.).
    /// </summary>
    public List<Merkmal> Merkmale { get; set; } = [];

    /// <summary>
    /// BT-159 — das Herkunftsland des Erzeugnisses.
    /// </summary>
    public string? Herkunftsland { get; set; }

    /// <summary>
    /// BG-27 / BG-28 — die Ab- und Zuschläge der Position.
    /// </summary>
    public List<ZuAbschlag> ZuAbschlaege { get; set; } = [];

    /// <summary>
    /// BT-151 — der Code der Umsatzsteuerkategorie der Position.
    /// </summary>
    public string SteuerKategorie { get; set; } = "S";

    /// <summary>
    /// Die Unterpositionen dieser Position.
    /// </summary>
    public List<Position> Unterpositionen { get; set; } = [];

    /// <summary>
    /// Weitere Angaben zur Position.
    /// </summary>
    public List<Merkmal> Zusatzangaben { get; set; } = [];
}
