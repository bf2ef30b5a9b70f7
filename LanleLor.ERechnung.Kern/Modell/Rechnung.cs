namespace LanleLor.ERechnung.Kern.Modell;

/// <summary>
/// Eine elektronische Rechnung — also eine Rechnung über Waren oder Dienstleistungen.
/// </summary>
public sealed class Rechnung
{
    /// <summary>
    /// BT-1 — die Nummer, die der Verkäufer der Rechnung gibt.
    /// </summary>
    public string? Nummer { get; set; }

    /// <summary>
    /// BT-2 — das Datum, an dem die Rechnung ausgestellt wurde.
    /// </summary>
    public DateOnly? Datum { get; set; }

    /// <summary>
    /// BT-3 — der Code aus der UNTDID-Tabelle 1001, der die Art der Rechnung nennt.
    /// 380 ist eine Rechnung, 381 eine Gutschrift.
    /// </summary>
    public string? ArtCode { get; set; }

    /// <summary>
    /// BT-5 — die Währung, in der die Rechnung gestellt ist, als Code aus ISO 4217.
    /// Maßgeblich für alle Beträge der Rechnung.
    /// </summary>
    public string Waehrung { get; set; } = "EUR";

    /// <summary>
    /// BT-6 — die Währung, in der die Umsatzsteuer ausgewiesen wird, sofern sie
    /// von BT-5 abweicht.
    /// </summary>
    public string? SteuerWaehrung { get; set; }

    /// <summary>
    /// BT-7 — der Termin, zu dem die Umsatzsteuer fällig wird, falls ein anderer
    /// als das Rechnungsdatum gilt.
    /// </summary>
    public DateOnly? Steuerzeitpunkt { get; set; }

    /// <summary>
    /// BT-8 — die Bedeutung des Steuerzeitpunkts, als Code aus der UNTDID-Tabelle 2475.
    /// </summary>
    public string? SteuerzeitpunktCode { get; set; }

    /// <summary>
    /// BT-9 — das Datum, an dem die Zahlung fällig ist.
    /// </summary>
    public DateOnly? Faelligkeit { get; set; }

    /// <summary>
    /// BT-72 — das tatsächliche Liefer- oder Leistungsdatum.
    /// </summary>
    public DateOnly? Lieferdatum { get; set; }

    /// <summary>
    /// BG-14 — der erste Tag des Zeitraums, in dem die Leistungen erbracht wurden.
    /// </summary>
    public DateOnly? ZeitraumVon { get; set; }

    /// <summary>
    /// BG-14 — der letzte Tag des Zeitraums, in dem die Leistungen erbracht wurden.
    /// </summary>
    public DateOnly? ZeitraumBis { get; set; }

    /// <summary>
    /// BT-10 — die Referenz, die der Käufer für diese Rechnung vorgibt.
    /// </summary>
    public string? Kaeuferreferenz { get; set; }

    /// <summary>
    /// BT-11 — das Projekt, dem die Leistung zuzuordnen ist, mit Nummer.
    /// </summary>
    public string? Projektnummer { get; set; }

    /// <summary>
    /// BT-11 — das Projekt, dem die Leistung zuzuordnen ist, mit seinem Namen.
    /// </summary>
    public string? Projektname { get; set; }

    /// <summary>
    /// BT-12 — der Vertrag, auf den sich die Rechnung bezieht.
    /// </summary>
    public string? Vertragsnummer { get; set; }

    /// <summary>
    /// BT-13 — die Bestellung, auf die hin die Leistung erbracht wurde.
    /// </summary>
    public string? Bestellnummer { get; set; }

    /// <summary>
    /// BT-14 — die Auftragsnummer des Verkäufers.
    /// </summary>
    public string? Auftragsnummer { get; set; }

    /// <summary>
    /// BT-15 — die Referenz der Wareneingangsmeldung.
    /// </summary>
    public string? Wareneingang { get; set; }

    /// <summary>
    /// BT-16 — die Referenz des Lieferavis.
    /// </summary>
    public string? Lieferavis { get; set; }

    /// <summary>
    /// BT-17 — die Ausschreibung, der der Auftrag zugrunde lag.
    /// </summary>
    public string? Ausschreibung { get; set; }

    /// <summary>
    /// BT-18 — eine Objektkennung, auf der die Rechnung beruht.
    /// </summary>
    public Kennung? Objektkennung { get; set; }

    /// <summary>
    /// BT-19 — die Buchungsreferenz des Käufers, die die Rechnung an seine
    /// Kostenstelle, ein Projekt oder ähnliches weist.
    /// </summary>
    public string? Buchungsreferenz { get; set; }

    /// <summary>
    /// BG-3 — die Referenzen auf vorausgegangene Rechnungen.
    /// </summary>
    public List<Referenz> Vorgaengerrechnungen { get; set; } = [];

    /// <summary>
    /// BG-1 — die freien Hinweistexte zur Rechnung.
    /// </summary>
    public List<Hinweistext> Hinweise { get; set; } = [];

    /// <summary>
    /// BG-4 — der Verkäufer.
    /// </summary>
    public Partei Verkaeufer { get; set; } = new();

    /// <summary>
    /// BG-7 — der Käufer.
    /// </summary>
    public Partei Kaeufer { get; set; } = new();

    /// <summary>
    /// BG-10 — die Partei, die den Zahlungsbetrag empfängt, wenn dieser nicht an
    /// den Verkäufer fließt.
    /// </summary>
    public Partei? Zahlungsempfaenger { get; set; }

    /// <summary>
    /// BG-11 — der Steuervertreter des Verkäufers.
    /// </summary>
    public Partei? Steuervertreter { get; set; }

    /// <summary>
    /// BG-13 — das Liefer- oder Leistungsziel.
    /// </summary>
    public Lieferung? Lieferung { get; set; }

    /// <summary>
    /// BG-20 / BG-21 — die Ab- und Zuschläge auf Rechnungsebene.
    /// </summary>
    public List<ZuAbschlag> ZuAbschlaege { get; set; } = [];

    /// <summary>
    /// BG-23 — die Aufgliederung der Steuer nach Steuerart.
    /// </summary>
    public List<Steuerzeile> Steuern { get; set; } = [];

    /// <summary>
    /// BG-16 — über welchen Weg der Rechnungsbetrag zu zahlen ist,
    /// samt den für die Ausführung nötigen Angaben.
    /// </summary>
    public Zahlung Zahlung { get; set; } = new();

    /// <summary>
    /// BG-22 — die Summen über die Rechnung als Ganzes.
    /// </summary>
    public Summen Summen { get; set; } = new();

    /// <summary>
    /// Die auf der Rechnung ausgewiesenen Zahlungen an Dritte.
    /// </summary>
    public List<Drittzahlung> Drittzahlungen { get; set; } = [];

    /// <summary>
    /// BG-25 — die in Rechnung gestellten Erzeugnisse und Leistungen sowie
    /// alle an ihnen hängenden Zu- und Abschläge.
    /// </summary>
    public List<Position> Positionen { get; set; } = [];

    /// <summary>
    /// BG-24 — die belegenden Unterlagen zu dieser Rechnung.
    /// </summary>
    public List<Anhang> Anhaenge { get; set; } = [];

    /// <summary>
    /// Ob diese Rechnung eine Gutschrift ist.
    /// </summary>
    public bool IstGutschrift => ArtCode is "381" or "261" or "262" or "396" or "532";

    /// <summary>
    /// BT-24 — die Kennung der Spezifikation, nach der die Rechnung erstellt ist.
    /// </summary>
    public string? Spezifikation { get; set; }

    /// <summary>
    /// BT-23 — die Kennung des Geschäftsprozesses, in dem die Rechnung ausgetauscht wird.
    /// </summary>
    public string? Prozess { get; set; }

    /// <summary>
    /// Meldungen über gefüllte Felder, die der Leser nicht ausgewertet hat.
    /// </summary>
    public List<string> NichtAusgewertet { get; set; } = [];

    /// <summary>
    /// Hinweise des Lesers an die Nutzerin oder den Nutzer.
    /// </summary>
    public List<string> LeserHinweise { get; set; } = [];
}
