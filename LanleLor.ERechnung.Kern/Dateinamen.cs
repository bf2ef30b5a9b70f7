using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern;

/// <summary>
/// Die Dateinamen, die „Als PDF speichern“ und „XML speichern“ vorschlagen: Art und Nummer der Rechnung.
/// </summary>
public static class Dateinamen
{
    public static string VorschlagPdf(Rechnung r) => Name(r) + ".pdf";

    public static string VorschlagXml(Rechnung r) => Name(r) + ".xml";

    private static string Name(Rechnung r)
    {
        var art = r.IstGutschrift ? "Gutschrift" : "Rechnung";
        if (string.IsNullOrWhiteSpace(r.Nummer))
            return art;
        return art + " " + OhneVerboteneZeichen(r.Nummer.Trim());
    }

    /// <summary>Der Name mit „_“ anstelle der Steuerzeichen und der Zeichen, die Windows in Dateinamen verbietet.</summary>
    public static string OhneVerboteneZeichen(string name) =>
        new(name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
}
