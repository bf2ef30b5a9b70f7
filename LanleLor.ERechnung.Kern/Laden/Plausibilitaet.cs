using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Rechnet die Summen der Rechnung nach (EN 16931, BG-22). Jede Summe, die nicht aufgeht, wird zu
/// einer Warnung; eine Regel, deren Werte fehlen, wird übergangen. Ein Cent Rundung ist erlaubt.
/// </summary>
internal static class Plausibilitaet
{
    private const decimal Toleranz = 0.01m;

    public static IEnumerable<Hinweis> Pruefe(Rechnung r)
    {
        var s = r.Summen;
        List<Hinweis> hinweise = [];

        void Vergleiche(string name, decimal? angegeben, decimal? errechnet)
        {
            if (angegeben is { } a && errechnet is { } e && Math.Abs(a - e) > Toleranz)
                hinweise.Add(new Hinweis(HinweisArt.Warnung,
                    $"Die Summen der Rechnung gehen nicht auf: {name} ist mit {Format.Betrag(a, r.Waehrung)} angegeben, " +
                    $"errechnet sind {Format.Betrag(e, r.Waehrung)}."));
        }

        // Absent allowances, charges, tax, prepayment, withholding and rounding count as zero; a
        // rule needs its total and its base.
        Vergleiche("die Summe der Positionen (BT-106)", s.Positionen,
            r.Positionen.Count == 0 ? null : r.Positionen.Sum(p => p.Betrag));
        Vergleiche("der Nettobetrag (BT-109)", s.Netto,
            s.Positionen - (s.Abschlaege ?? 0) + (s.Zuschlaege ?? 0));
        Vergleiche("der Bruttobetrag (BT-112)", s.Brutto, s.Netto + (s.Steuer ?? 0));
        Vergleiche("der Zahlbetrag (BT-115)", s.Zahlbetrag,
            s.Brutto - (s.Vorauszahlung ?? 0) - (s.Einbehalt ?? 0) + (s.Rundung ?? 0));
        return hinweise;
    }
}
