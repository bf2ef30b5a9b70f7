using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using LanleLor.ERechnung.Kern.Html;
using LanleLor.ERechnung.Kern.Laden;

namespace LanleLor.ERechnung.Viewer;

/// <summary>
/// Der Start: die Kommandozeile deuten, dann das Fenster zeigen oder ohne Fenster eine PDF-Ansicht schreiben.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Aufruf aufruf;
        try
        {
            aufruf = Aufruf.Parse(e.Args);
        }
        catch (ArgumentException x)
        {
            Console.Error.WriteLine(x.Message);
            Shutdown(2);
            return;
        }

        if (aufruf.Modus == Modus.Fenster)
        {
            new HauptFenster(aufruf.Datei).Show();
            return;
        }

        // Im PDF-Modus endet das Programm erst mit dem Exitcode, nicht schon mit dem unsichtbaren Fenster.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Shutdown(await PdfAsync(aufruf.Datei!, aufruf.Ziel!));
    }

    /// <summary>Liest die Eingabe, zeigt die Ansicht in einer unsichtbaren WebView2 und schreibt sie als PDF.</summary>
    private static async Task<int> PdfAsync(string datei, string ziel)
    {
        try
        {
            var geladen = RechnungLaden.Lade(await File.ReadAllBytesAsync(datei));
            var html = HtmlAnsicht.Erzeuge(geladen);
            var web = new WebView2();
            // The view needs a window handle; this window stays off screen and out of the taskbar.
            var fenster = new Window
            {
                Content = web, Width = 800, Height = 1100, Left = -20000, Top = -20000,
                WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
            };
            fenster.Show();
            var ansicht = new RechnungsAnsicht(web);
            await ansicht.InitAsync();
            await ansicht.ZeigeAsync(html);
            if (await ansicht.PdfAsync(Path.GetFullPath(ziel)))
            {
                return 0;
            }
            Console.Error.WriteLine("Das PDF konnte nicht erstellt werden.");
        }
        catch (LadeFehler x)
        {
            Console.Error.WriteLine(x.Message);
        }
        catch (Exception x)
        {
            Console.Error.WriteLine("Das PDF konnte nicht erstellt werden: " + x.Message);
        }
        return 1;
    }
}
