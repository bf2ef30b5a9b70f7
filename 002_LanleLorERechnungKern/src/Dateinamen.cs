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
        // Windows forbids these characters and control characters in file names.
        var nummer = new string(r.Nummer.Trim().Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        return art + " " + nummer;
    }
}
