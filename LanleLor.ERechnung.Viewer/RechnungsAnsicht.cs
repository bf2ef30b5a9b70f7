using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LanleLor.ERechnung.Viewer;

/// <summary>
/// Die WebView2-Darstellung. Sie zeigt eine Zeichenkette und weiter nichts: ohne Skript und
/// Entwicklerwerkzeuge, unter einem eigenen Hostnamen, den nur die Anwendung selbst beantwortet.
/// Navigationen aus der Seite heraus werden abgebrochen; dazu kommen Drucken und PDF-Ausgabe.
/// </summary>
internal sealed class RechnungsAnsicht
{
    /// <summary>
    /// Names under .invalid never resolve in DNS, so only the WebResourceRequested handler answers
    /// this host.
    /// </summary>
    private const string Host = "https://rechnung.viewer.invalid/";
    private readonly WebView2 _web;
    private CoreWebView2Environment? _umgebung;
    private int _zaehler;
    private TaskCompletionSource<bool>? _geladen;
    // Navigate liefert keine Navigationsnummer; sie wird in NavigationStarting über die erwartete URI
    // ermittelt.
    private string? _erwarteteUri;
    private ulong? _erwarteteNavigation;
    private Task? _init;
    /// <summary>
    /// Empty German page served until the first ZeigeAsync.
    /// </summary>
    private byte[] _html = Encoding.UTF8.GetBytes("<!DOCTYPE html><html lang=\"de\"><body></body></html>");

    public RechnungsAnsicht(WebView2 web) => _web = web;

    /// <summary>Der lokale Pfad einer Datei, zu der die Ansicht navigieren wollte.</summary>
    public event Action<string>? DateiAbgelegt;

    /// <summary>Ist die WebView2-Laufzeit initialisiert?</summary>
    public bool Bereit => _web.CoreWebView2 is not null;

    /// <summary>Der Datenordner von WebView2 unter den lokalen Anwendungsdaten.</summary>
    public static string DatenOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanleLor", "ERechnungViewer", "WebView2");

    /// <summary>Die Version der installierten WebView2-Laufzeit.</summary>
    public static string LaufzeitVersion() =>
        CoreWebView2Environment.GetAvailableBrowserVersionString();

    /// <summary>
    /// Every call gets the same task, so initialization runs once; a failed initialization stays
    /// cached as the faulted task.
    /// </summary>
    public Task InitAsync() => _init ??= InitInternAsync();

    private async Task InitInternAsync()
    {
        var optionen = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments =
                "--disable-features=msSmartScreenProtection,AutofillServerCommunication,msEdgeTranslate " +
                "--no-pings --disable-background-networking",
            Language = "de-DE",
        };

        // Eigene Umgebung mit eigenem Datenordner.
        _umgebung = await CoreWebView2Environment.CreateAsync(null, DatenOrdner, optionen);
        // CoreWebView2 is null until this completes; Bereit reports false until then.
        await _web.EnsureCoreWebView2Async(_umgebung);

        CoreWebView2 kern = _web.CoreWebView2;
        CoreWebView2Settings einstellungen = kern.Settings;
        // Die Darstellung läuft ohne Skript.
        einstellungen.IsScriptEnabled = false;
        einstellungen.AreDevToolsEnabled = false;
        einstellungen.IsStatusBarEnabled = false;
        einstellungen.IsWebMessageEnabled = false;
        einstellungen.AreHostObjectsAllowed = false;
        einstellungen.IsGeneralAutofillEnabled = false;
        einstellungen.IsPasswordAutosaveEnabled = false;
        einstellungen.IsReputationCheckingRequired = false;
        einstellungen.AreBrowserAcceleratorKeysEnabled = false;
        einstellungen.IsZoomControlEnabled = true;              // Zoomen bleibt erlaubt
        einstellungen.IsBuiltInErrorPageEnabled = false;
        einstellungen.IsSwipeNavigationEnabled = false;

        // Anfragen an den eigenen Host beantwortet die Anwendung mit der aktuellen Darstellung.
        kern.AddWebResourceRequestedFilter(Host + "*",
            CoreWebView2WebResourceContext.All);
        // Every path and query under the host gets the same current _html. A new stream per
        // request is needed because a response reads its stream to the end.
        kern.WebResourceRequested += (_, e) =>
        {
            e.Response = e.Request.Uri.StartsWith(Host, StringComparison.Ordinal)
                ? _umgebung.CreateWebResourceResponse(
                    new MemoryStream(_html, writable: false), 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store")
                : _umgebung.CreateWebResourceResponse(null, 404, "Not Found", "");
        };

        kern.NavigationStarting += (_, e) =>
        {
            // The host and about:blank pass; every other target is cancelled.
            if (e.Uri.StartsWith(Host, StringComparison.Ordinal) || e.Uri == "about:blank")
            {
                return; // eigene Darstellung
            }
            e.Cancel = true; // jede andere Navigation wird abgebrochen
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? ziel) && ziel.IsFile)
            {
                DateiAbgelegt?.Invoke(ziel.LocalPath);
            }
        };
        // Runs for every navigation, cancelled or not; it only notes the id of the navigation to
        // _erwarteteUri.
        kern.NavigationStarting += (_, e) =>
        {
            if (_erwarteteUri is not null && e.Uri == _erwarteteUri)
            {
                _erwarteteNavigation = e.NavigationId;
            }
        };
        kern.NavigationCompleted += (_, e) =>
        {
            // A null _erwarteteNavigation never matches, so completions before the expected start,
            // or of older navigations, do not end the wait.
            if (_erwarteteNavigation == e.NavigationId)
            {
                _geladen?.TrySetResult(e.IsSuccess);
            }
        };

        // Neue Fenster werden nicht geöffnet.
        kern.NewWindowRequested += (_, e) => { e.Handled = true; };

        // Downloads werden unterbunden.
        kern.DownloadStarting += (_, e) => e.Cancel = true;

        // Das Kontextmenü behält nur Kopieren, Alles auswählen und Drucken.
        kern.ContextMenuRequested += (_, e) =>
        {
            // Names are compared ignoring case; separators are always kept.
            var behalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "copy", "selectAll", "print",
            };
            // Iterates backwards so RemoveAt does not shift items not yet visited.
            for (int i = e.MenuItems.Count - 1; i >= 0; i--)
            {
                CoreWebView2ContextMenuItem eintrag = e.MenuItems[i];
                if (eintrag.Kind != CoreWebView2ContextMenuItemKind.Separator
                    && !behalten.Contains(eintrag.Name))
                {
                    e.MenuItems.RemoveAt(i);
                }
            }
        };

        // Jede Berechtigungsanfrage wird abgelehnt.
        kern.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
    }

    /// <summary>Zeigt die Darstellung, wartet aufs Laden.</summary>
    public async Task ZeigeAsync(string html)
    {
        // Set before navigating, so the resource handler already serves the new content.
        _html = Encoding.UTF8.GetBytes(html);

        // A caller still waiting on the previous load gets a cancellation instead of waiting out
        // its 60 seconds.
        _geladen?.TrySetCanceled(); // ein noch anstehender Ladevorgang wird nicht mehr erwartet

        // RunContinuationsAsynchronously, sonst laeuft die Fortsetzung synchron im Ereignishandler
        // des CoreWebView2 und blockiert den Senderfaden.
        var quelle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _geladen = quelle;
        // The counter makes each URI unique (?v=1, ?v=2, ...), so the id noted for it belongs to
        // this call alone.
        _zaehler++;

        _erwarteteNavigation = null;
        _erwarteteUri = $"{Host}rechnung.html?v={_zaehler}";
        _web.CoreWebView2.Navigate(_erwarteteUri);
        // Requires InitAsync to have completed. After 60 seconds WaitAsync throws a
        // TimeoutException; a failed navigation (false) becomes InvalidOperationException.
        if (!await quelle.Task.WaitAsync(TimeSpan.FromSeconds(60)))
        {
            throw new InvalidOperationException("Die Rechnungsansicht konnte nicht geladen werden.");
        }
    }

    /// <summary>
    /// Requires a completed InitAsync; CoreWebView2 is null before.
    /// </summary>
    public void Drucken()
    {
        _web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
    }

    /// <summary>Schreibt die Ansicht als PDF im A4-Format ohne Ränder.</summary>
    public async Task<bool> PdfAsync(string ziel)
    {
        // Fails before InitAsync. The result is false when the PDF could not be written, rather
        // than an exception.
        CoreWebView2PrintSettings s = (_umgebung
            ?? throw new InvalidOperationException("WebView2 ist nicht bereit.")).CreatePrintSettings();
        s.Orientation = CoreWebView2PrintOrientation.Portrait;
        // Sizes are in inches: A4 210 × 297 mm gives 8.27 × 11.69.
        s.PageWidth = 8.27;
        s.PageHeight = 11.69;
        s.MarginTop = 0d;
        s.MarginBottom = 0d;
        s.MarginLeft = 0d;
        s.MarginRight = 0d;
        s.ScaleFactor = 1d;
        s.ShouldPrintBackgrounds = true;
        s.ShouldPrintHeaderAndFooter = false;
        s.ShouldPrintSelectionOnly = false;
        return await _web.CoreWebView2.PrintToPdfAsync(ziel, s);
    }
}
