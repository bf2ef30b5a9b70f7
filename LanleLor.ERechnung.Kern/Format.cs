using System.Globalization;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Deutsche Darstellung von Beträgen, Preisen, Mengen, Prozentsätzen, Daten und IBANs. Zwischen Zahl
/// und Einheit steht ein geschütztes Leerzeichen, damit beide in einer Zeile bleiben.
/// </summary>
public static class Format
{
    // Fest eingestellt statt aus den Ländereinstellungen des Rechners, damit die Anzeige überall gleich ist.
    private static readonly NumberFormatInfo Deutsch = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    /// <summary>Ein Betrag mit zwei Nachkommastellen und der Währung, etwa „1.234,50 €“.</summary>
    public static string Betrag(decimal betrag, string? waehrung) =>
        MitWaehrung(betrag.ToString("#,##0.00", Deutsch), waehrung);

    /// <summary>Ein Einzelpreis: mindestens zwei Nachkommastellen, weitere nur, wo sie belegt sind.</summary>
    public static string Preis(decimal preis, string? waehrung) =>
        MitWaehrung(preis.ToString("#,##0.00########", Deutsch), waehrung);

    /// <summary>Eine Menge ohne überflüssige Nullen, etwa „1.000“ oder „2,5“.</summary>
    public static string Menge(decimal menge) => menge.ToString("#,##0.##########", Deutsch);

    /// <summary>Ein Prozentsatz, etwa „19 %“ oder „7,5 %“.</summary>
    public static string Prozent(decimal prozent) => Menge(prozent) + "\u00A0%";

    /// <summary>Ein Datum wie „31.01.2025“.</summary>
    public static string Datum(DateOnly datum) => datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Eine IBAN in Vierergruppen, etwa „DE89 3704 0044 0532 0130 00“.</summary>
    public static string Iban(string iban)
    {
        var ohne = string.Concat(iban.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        return string.Join(' ', ohne.Chunk(4).Select(g => new string(g)));
    }

    private static string MitWaehrung(string zahl, string? waehrung) =>
        string.IsNullOrWhiteSpace(waehrung) ? zahl
        : zahl + "\u00A0" + (waehrung.Trim().Equals("EUR", StringComparison.OrdinalIgnoreCase) ? "€" : waehrung.Trim());
}
