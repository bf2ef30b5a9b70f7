using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanleLor.ERechnung.Kern;

namespace LanleLor.ERechnung.Viewer;

/// <summary>
/// Anhänge sicher benennen und öffnen: zum Öffnen schreibt der Viewer die Datei in einen eigenen
/// temporären Ordner und übergibt sie dem Standardprogramm; beim Schließen des Fensters wird der Ordner gelöscht.
/// </summary>
internal static class Anhaenge
{
    /// <summary>Dateitypen, die ihr Standardprogramm nur anzeigt: Dokumente, Tabellen und Bilder.</summary>
    private static readonly string[] Sicher =
    [
        ".pdf", ".txt", ".csv", ".xml", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff",
        ".odt", ".ods", ".odp", ".docx", ".xlsx", ".pptx",
    ];

    private static readonly string Ordner = Path.Combine(Path.GetTempPath(), "LanleLor.ERechnungViewer");

    /// <summary>Der Name ohne Ordneranteile und ohne Zeichen, die Windows in Dateinamen verbietet; nie leer.</summary>
    public static string SichererName(string name)
    {
        var sauber = Dateinamen.OhneVerboteneZeichen(name.Split('/', '\\').Last()).Trim(' ', '.');
        return sauber.Length == 0 ? "Anhang" : sauber;
    }

    /// <summary>Ob der Typ sicher mit seinem Standardprogramm geöffnet werden kann; nie Programme oder Skripte.</summary>
    public static bool DarfOeffnen(string name) =>
        Sicher.Contains(Path.GetExtension(SichererName(name)), StringComparer.OrdinalIgnoreCase);

    /// <summary>Schreibt die Datei in den eigenen temporären Ordner und öffnet sie mit dem Standardprogramm.</summary>
    public static void Oeffnen(string name, byte[] inhalt)
    {
        // A folder of its own per file keeps two attachments with the same name apart.
        var ordner = Directory.CreateDirectory(Path.Combine(Ordner, Guid.NewGuid().ToString("N"))).FullName;
        var pfad = Path.Combine(ordner, SichererName(name));
        File.WriteAllBytes(pfad, inhalt);
        Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
    }

    /// <summary>Löscht den temporären Ordner; was noch geöffnet ist, bleibt liegen.</summary>
    public static void Aufraeumen()
    {
        try
        {
            Directory.Delete(Ordner, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
