using LanleLor.ERechnung.Kern.Html;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Tests;

/// <summary>Lädt die Beispielrechnungen so, wie der Viewer sie öffnet.</summary>
internal static class Beispiel
{
    public static byte[] Bytes(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Beispiele", name));

    public static string Text(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Beispiele", name));

    public static IReadOnlyList<GeladeneRechnung> LadeAlle(string name) => RechnungLaden.LadeAlle(Bytes(name));

    /// <summary>Die einzige Rechnung der Datei und ihre Seite.</summary>
    public static (GeladeneRechnung Geladen, string Html) Lade(string name)
    {
        var alle = LadeAlle(name);
        Assert.Single(alle);
        return (alle[0], HtmlAnsicht.Erzeuge(alle[0]));
    }
}
