using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LanleLor.ERechnung.Viewer;

/// <summary>
/// Der Eintrag im Windows-Dialog „Öffnen mit". Der Viewer ist kein Standardhandler: rechnung.xml und
/// rechnung.pdf bleiben, was sie waren. Die Endungen erscheinen unter „Mit anderer App öffnen", wo der Nutzer
/// ihn samt „Immer mit dieser App öffnen" wählt. Alles liegt unter HKCU\Software\Classes, nie HKLM und nie
/// HKCR, läuft also ohne Administratorrechte und ohne UAC.
/// </summary>
internal sealed class OeffnenMit
{
    public const string ExeName = "LanleLor.ERechnung.Viewer.exe";
    public const string ProgId = "LanleLor.ERechnung.Viewer.Datei";
    public const string Anzeigename = "E-Rechnung (LanleLor Viewer)";

    private static readonly string[] Endungen = [".xml", ".pdf", ".p7m"];

    private readonly RegistryKey _classes;

    public OeffnenMit(RegistryKey classesRoot) => _classes = classesRoot;

    public static OeffnenMit FuerBenutzer() => new(Registry.CurrentUser.CreateSubKey(@"Software\Classes")!);

    /// <summary>
    /// Both the program path and %1 are quoted, so paths with spaces stay one argument each.
    /// </summary>
    private static string Befehl(string exePfad) => $"\"{exePfad}\" \"%1\"";

    /// <summary>Legt den Eintrag an; was bereits da ist, wird ersetzt.</summary>
    public void Eintragen(string exePfad)
    {
        // Der Vorschlag unter „Öffnen mit": die Programmdatei mit Anzeigename, Befehl und den drei
        // Endungen mit leerem Wert.
        using (RegistryKey app = _classes.CreateSubKey($@"Applications\{ExeName}")!)
        {
            app.SetValue("FriendlyAppName", "LanleLor E-Rechnung Viewer");
            using (RegistryKey befehl = app.CreateSubKey(@"shell\open\command")!)
                befehl.SetValue("", Befehl(exePfad));
            using RegistryKey endungen = app.CreateSubKey("SupportedTypes")!;
            foreach (string endung in Endungen)
                endungen.SetValue(endung, "");
        }

        // Die Programmkennung mit Anzeigename und Befehl.
        using (RegistryKey progId = _classes.CreateSubKey(ProgId)!)
        {
            progId.SetValue("", Anzeigename);
            using RegistryKey befehl = progId.CreateSubKey(@"shell\open\command")!;
            befehl.SetValue("", Befehl(exePfad));
        }

        // Pro Endung die Programmkennung unter OpenWithProgids, ohne den Standardwert der Endung zu berühren.
        foreach (string endung in Endungen)
        {
            using RegistryKey progIds = _classes.CreateSubKey($@"{endung}\OpenWithProgids")!;
            // Only the value name matters under OpenWithProgids, so the value is stored with kind
            // None and no data.
            progIds.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        Benachrichtigen();
    }

    /// <summary>Räumt den eigenen Eintrag wieder weg und rührt sonst nichts an.</summary>
    public void Entfernen()
    {
        // Missing keys are not an error, so removing twice or without a prior registration
        // succeeds.
        _classes.DeleteSubKeyTree($@"Applications\{ExeName}", throwOnMissingSubKey: false);
        _classes.DeleteSubKeyTree(ProgId, throwOnMissingSubKey: false);
        foreach (string endung in Endungen)
        {
            using RegistryKey? progIds = _classes.OpenSubKey($@"{endung}\OpenWithProgids", writable: true);
            // Only the own value goes; the extension key and its OpenWithProgids key stay, even if
            // now empty.
            progIds?.DeleteValue(ProgId, throwOnMissingValue: false);
        }

        Benachrichtigen();
    }

    /// <summary>Ist der Eintrag vorhanden?</summary>
    public bool IstEingetragen() => EingetragenerPfad() is not null;

    /// <summary>Die gerade eingetragene Programmdatei, oder null.</summary>
    public string? EingetragenerPfad()
    {
        using RegistryKey? befehl = _classes.OpenSubKey($@"{ProgId}\shell\open\command");
        string? wert = befehl?.GetValue("") as string;
        if (wert is null)
        {
            return null;
        }

        // Takes the program path out of the quoted command: "C:\App\v.exe" "%1" gives
        // C:\App\v.exe. ende > 1 rules out an empty path; an unquoted value is returned whole.
        int ende = wert.IndexOf('"', 1);
        return wert.StartsWith('"') && ende > 1 ? wert[1..ende] : wert;
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Meldet der Oberfläche, dass sich die Dateizuordnungen geändert haben (SHCNE_ASSOCCHANGED).
    /// </summary>
    private static void Benachrichtigen()
    {
        // The notice only asks the shell to refresh; if shell32 or its export is missing, the
        // registry entries are still in place.
        try
        {
            // 0x08000000 is SHCNE_ASSOCCHANGED; flags 0 with both items 0 means no particular item
            // is named.
            SHChangeNotify(0x08000000, 0, 0, 0);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
