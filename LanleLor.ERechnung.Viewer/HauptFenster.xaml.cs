/*
 * Shows e-invoices loaded from a file path, the clipboard or a drop, as HTML in a WebView2-based
 * view, next to the raw XML, notes and attachments. Every load goes through LadenAsync, which
 * parses and renders on background threads and uses the counter _ladeNummer so only the newest
 * load may change the window. A successful load ends in ZeigeRechnung and a failed one in
 * ZeigeFehler. The handlers share _alle, _rechnung, _dateiPfad and the static _letzterOrdner,
 * which is the starting folder for every file dialog. The window also checks, adds or removes the
 * current user's "Open with" entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using LanleLor.ERechnung.Kern;
using LanleLor.ERechnung.Kern.Html;
using LanleLor.ERechnung.Kern.Laden;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Viewer;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Limit for the characters shown in the XML tab only. Saving uses the unshortened XmlDaten
    /// bytes.
    /// </summary>
    private const int MaxXmlZeichen = 5_000_000;

    private const string Programmname = "LanleLor E-Rechnung Viewer";

    private readonly RechnungsAnsicht _ansicht;
    /// <summary>
    /// Path given at start-up, opened once in StartAsync after the window has loaded.
    /// </summary>
    private readonly string? _startDatei;

    /// <summary>
    /// All invoices of the last shown load. It is an empty array until then, never null, so the
    /// selection handler can snapshot it safely.
    /// </summary>
    private IReadOnlyList<GeladeneRechnung> _alle = Array.Empty<GeladeneRechnung>();
    /// <summary>
    /// The invoice on screen. It is null before the first load and after any error, and
    /// HatRechnung_CanExecute uses it to disable the invoice commands.
    /// </summary>
    private GeladeneRechnung? _rechnung;
    /// <summary>
    /// Source file of the shown invoice. It is null when the invoice came from clipboard or dropped
    /// text, which hides the original-PDF button.
    /// </summary>
    private string? _dateiPfad;
    /// <summary>
    /// Static, so every window in the process starts its dialogs in the same last-used folder.
    /// </summary>
    private static string? _letzterOrdner;
    /// <summary>
    /// Incremented by each load. A load whose captured number no longer matches has been overtaken
    /// and must not touch the window.
    /// </summary>
    private int _ladeNummer;
    /// <summary>
    /// Set while ZeigeRechnung fills the invoice combo box, so RechnungAuswahl_SelectionChanged
    /// does not treat that as a user choice and reload.
    /// </summary>
    private bool _auswahlWirdGesetzt;

    public HauptFenster(string? startDatei = null)
    {
        InitializeComponent();
        _startDatei = startDatei;
        _ansicht = new RechnungsAnsicht(Web);
        // Event handlers cannot await, so the open task is started and its result discarded.
        _ansicht.DateiAbgelegt += pfad => _ = DateiOeffnenAsync(pfad);

        // The start-up work waits for Loaded so a message box from the path check has a visible
        // owner window.
        Loaded += async (_, _) => await StartAsync();
        Drop += Fenster_Drop;
        DragOver += Fenster_DragOver;
        Closed += (_, _) => Anhaenge.Aufraeumen();
    }

    private async Task StartAsync()
    {
        // The "Open with" path check comes before the start file, so its question appears before
        // any loading begins.
        PruefeOeffnenMitPfad();
        if (_startDatei != null)
        {
            await DateiOeffnenAsync(_startDatei);
        }
    }

    // -------------------------------------------------------------------
    // Öffnen
    // -------------------------------------------------------------------

    private async Task DateiOeffnenAsync(string pfad)
    {
        byte[] daten;
        try
        {
            // The whole file is read into memory. Only IO and access errors are caught here; parse
            // errors are reported by LadenAsync.
            daten = await File.ReadAllBytesAsync(pfad);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ZeigeFehler($"Die Datei „{Path.GetFileName(pfad)}“ kann nicht gelesen werden: {e.Message}", e.ToString());
            return;
        }

        await LadenAsync(() => RechnungLaden.LadeAlle(daten), pfad);
    }

    /// <summary>
    /// Lädt eine oder mehrere Rechnungen im Hintergrund und zeigt sie an. Die Oberfläche bleibt dabei
    /// bedienbar. Ein neuer Ladevorgang verdrängt das Ergebnis eines noch laufenden.
    /// </summary>
    private async Task LadenAsync(Func<IReadOnlyList<GeladeneRechnung>> laden, string? pfad, int auswahl = 0)
    {
        // Example: load A gets number 1; load B starts and gets 2. When A finishes, 1 != 2, so A
        // returns before setting any state.
        var nummer = ++_ladeNummer;
        RechnungAuswahl.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var alle = await Task.Run(laden);
            // Out-of-range selections are clamped, e.g. auswahl 5 with 3 invoices shows index 2.
            // With an empty list Math.Clamp throws because max is below min, and this ends in the
            // unexpected-error message.
            var g = alle[Math.Clamp(auswahl, 0, alle.Count - 1)];
            var html = await Task.Run(() => HtmlAnsicht.Erzeuge(g));
            // The staleness check comes after both background steps, so an overtaken result is
            // dropped before any field or control changes.
            if (nummer != _ladeNummer)
            {
                return;
            }

            _alle = alle;
            _rechnung = g;
            _dateiPfad = pfad;
            if (pfad != null)
            {
                // Only file loads update the remembered folder; text loads keep the previous one.
                _letzterOrdner = Path.GetDirectoryName(pfad);
            }

            // Controls are filled before WebView2 starts, so title, lists and XML exist even if
            // the view fails. ZeigeFehler then hides them and clears _rechnung.
            ZeigeRechnung(g);
            try
            {
                await _ansicht.InitAsync();
                Web.AllowExternalDrop = true;
            }
            catch (Exception e)
            {
                ZeigeFehler("Die Anzeige (Microsoft Edge WebView2) konnte nicht gestartet werden.", e.ToString());
                return;
            }

            await _ansicht.ZeigeAsync(html);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load ends silently; the finally block still runs.
            return;
        }
        catch (LadeFehler e) when (nummer == _ladeNummer)
        {
            ZeigeFehler(e.Message, e.Details ?? e.InnerException?.ToString());
        }
        catch (Exception e) when (nummer == _ladeNummer && e is not LadeFehler)
        {
            ZeigeFehler("Beim Laden ist ein unerwarteter Fehler aufgetreten.", e.ToString());
        }
        catch
        {
            // Ein überholter Versuch räumt hier still hinter sich auf.
        }
        finally
        {
            // Only the newest load restores the cursor and the combo box. An overtaken load leaves
            // them to the load that is still running.
            if (nummer == _ladeNummer)
            {
                Mouse.OverrideCursor = null;
                RechnungAuswahl.IsEnabled = true;
            }

            // Forces WPF to call HatRechnung_CanExecute again, now that _rechnung and the view's
            // readiness may have changed.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void ZeigeRechnung(GeladeneRechnung g)
    {
        var r = g.Rechnung;
        // Blank parts are left out. For example, without a number the title is "Name – LanleLor
        // E-Rechnung Viewer".
        Title = string.Join(" – ", new[] { r.Verkaeufer.Name ?? r.Verkaeufer.Handelsname, r.Nummer, Programmname }
            .Where(t => !string.IsNullOrWhiteSpace(t)));

        Ablagefeld.Visibility = Visibility.Collapsed;
        FehlerBereich.Visibility = Visibility.Collapsed;
        Reiter.Visibility = Visibility.Visible;
        Reiter.SelectedIndex = 0;

        // Without the flag, assigning ItemsSource and SelectedIndex would raise SelectionChanged
        // and start a needless reload. Entries use the zero-based Nummer plus one, e.g. "Rechnung
        // 2 von 3: Nr. …".
        _auswahlWirdGesetzt = true;
        RechnungAuswahl.ItemsSource = _alle
            .Select(x => $"Rechnung {x.Nummer + 1} von {x.Anzahl}: Nr. {x.Rechnung.Nummer}" +
                (x.Rechnung.Datum is { } d ? $" vom {Format.Datum(d)}" : ""))
            .ToList();
        RechnungAuswahl.SelectedIndex = g.Nummer;
        _auswahlWirdGesetzt = false;
        // The choice of invoice is only shown when the source holds more than one.
        AuswahlBereich.Visibility = g.Anzahl > 1 ? Visibility.Visible : Visibility.Collapsed;

        // When the XML came out of a PDF, its embedded file name is appended in brackets.
        ProfilText.Text = "Format: " + g.ProfilText +
            (g.Quelle.XmlNameImPdf != null ? $" ({g.Quelle.XmlNameImPdf})" : "");

        HinweisListe.ItemsSource = g.Hinweise.Select(h => new HinweisAnzeige(h)).ToList();
        HinweisBereich.Visibility = Visibility.Visible;

        // Anhänge: zuerst die aus der XML, dann die PDF-Begleiter (inhaltsgleiche Kopien entfallen).
        var sichtbar = r.Anhaenge.Select(a => new AnhangAnzeige(a.Dateiname, a.Beschreibung ?? a.ExterneUri, a.Inhalt))
            .Concat(g.Quelle.PdfAnhaenge
                .Where(a => !r.Anhaenge.Any(x => x.Inhalt.Length == a.Inhalt.Length &&
                                                 x.Inhalt.AsSpan().SequenceEqual(a.Inhalt)))
                .Select(a => new AnhangAnzeige(a.Dateiname,
                    (a.Beschreibung == null ? "" : a.Beschreibung + " · ") + "im PDF eingebettet", a.Inhalt)))
            .ToList();
        AnhangListe.ItemsSource = sichtbar;
        AnhangBereich.Visibility = sichtbar.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Example: 6,000,000 characters show the first 5,000,000 followed by a note pointing to
        // "XML speichern".
        XmlText.Text = g.Quelle.Xml.Length > MaxXmlZeichen
            ? g.Quelle.Xml[..MaxXmlZeichen] + "\n\n… gekürzt. Die vollständige XML erhalten Sie über „XML speichern …“."
            : g.Quelle.Xml;
        // The original-PDF button needs both a PDF source and a file path. Pasted or dropped text
        // never has a path.
        OriginalPdfKnopf.Visibility = g.Quelle.AusPdf && _dateiPfad != null ? Visibility.Visible : Visibility.Collapsed;
        XmlSpeichernKnopf.IsEnabled = true;
    }

    private void ZeigeFehler(string meldung, string? details)
    {
        // Clearing _rechnung disables the commands that need an invoice. _alle and _dateiPfad keep
        // their last values.
        _rechnung = null;
        Title = Programmname;
        Reiter.Visibility = Visibility.Collapsed;
        Ablagefeld.Visibility = Visibility.Collapsed;
        HinweisBereich.Visibility = Visibility.Collapsed;
        AnhangBereich.Visibility = Visibility.Collapsed;
        OriginalPdfKnopf.Visibility = Visibility.Collapsed;
        XmlSpeichernKnopf.IsEnabled = false;
        FehlerText.Text = meldung;
        FehlerDetails.Text = details ?? "";
        // The details expander appears only when there are non-blank details, and it always starts
        // collapsed.
        FehlerDetailsBereich.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
        FehlerDetailsBereich.IsExpanded = false;
        FehlerBereich.Visibility = Visibility.Visible;
        CommandManager.InvalidateRequerySuggested();
    }

    // -------------------------------------------------------------------
    // Mehrere Rechnungen in einer PDF-Datei
    // -------------------------------------------------------------------

    private async void RechnungAuswahl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler skips programmatic changes, a cleared selection (-1), the state with no
        // invoice, and a re-selection of the invoice already shown.
        if (_auswahlWirdGesetzt || RechnungAuswahl.SelectedIndex < 0 || _rechnung == null ||
            RechnungAuswahl.SelectedIndex == _rechnung.Nummer)
        {
            return;
        }

        // The list is captured now, so the reload uses the invoices this selection refers to even
        // if another load replaces _alle in between. Nothing is parsed again; only the HTML is
        // rebuilt.
        var alle = _alle;
        await LadenAsync(() => alle, _dateiPfad, RechnungAuswahl.SelectedIndex);
    }

    // -------------------------------------------------------------------
    // Befehle
    // -------------------------------------------------------------------

    private async void Oeffnen_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "E-Rechnung öffnen",
            Filter = "E-Rechnungen (*.xml;*.pdf;*.p7m)|*.xml;*.pdf;*.p7m|" +
                     "XML-Dateien (*.xml)|*.xml|PDF-Dateien (*.pdf)|*.pdf|Signierte Rechnungen (*.p7m)|*.p7m|" +
                     "Alle Dateien (*.*)|*.*",
            InitialDirectory = _letzterOrdner ?? ""
        };
        if (dlg.ShowDialog(this) == true)
        {
            await DateiOeffnenAsync(dlg.FileName);
        }
    }

    private async void Einfuegen_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            // A copied file takes precedence over copied text, and only the first file in the list
            // is opened.
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files is { Count: > 0 } && files[0] is { } f)
                {
                    await DateiOeffnenAsync(f);
                    return;
                }
            }

            // Without text on the clipboard an empty string is still passed on, and the loader's
            // own error reporting decides the outcome.
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            await LadenAsync(() => RechnungLaden.LadeAlleText(text), null);
        }
        catch (ExternalException x)
        {
            ZeigeFehler("Auf die Zwischenablage kann gerade nicht zugegriffen werden. Bitte versuchen Sie es noch einmal.",
                x.ToString());
        }
    }

    private void HatRechnung_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Printing and PDF export need both a shown invoice and a WebView that reports itself
        // ready.
        e.CanExecute = _rechnung != null && _ansicht.Bereit;
    }

    private void Drucken_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            _ansicht.Drucken();
        }
        catch (Exception x)
        {
            Meldung("Der Druckdialog konnte nicht geöffnet werden: " + x.Message, MessageBoxImage.Error);
        }
    }

    private async void PdfSpeichern_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_rechnung == null)
        {
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Als PDF speichern",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            FileName = Dateinamen.VorschlagPdf(_rechnung.Rechnung),
            InitialDirectory = _letzterOrdner ?? "",
            OverwritePrompt = true
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // Full paths are compared case-insensitively, so "C:\a\R.pdf" and "c:\A\r.PDF" count as
        // the opened file and are refused.
        if (_dateiPfad != null && string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(_dateiPfad),
                StringComparison.OrdinalIgnoreCase))
        {
            Meldung("Bitte wählen Sie einen anderen Dateinamen. Die geöffnete Originaldatei wird nicht überschrieben.",
                MessageBoxImage.Warning);
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The folder is remembered even when PdfAsync reports failure, because the user did
            // pick it.
            var ok = await _ansicht.PdfAsync(dlg.FileName);
            _letzterOrdner = Path.GetDirectoryName(dlg.FileName);
            if (!ok)
            {
                Meldung("Das PDF konnte nicht erstellt werden.", MessageBoxImage.Error);
            }
        }
        catch (Exception x)
        {
            Meldung("Das PDF konnte nicht erstellt werden: " + x.Message, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OriginalPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_dateiPfad == null)
        {
            return;
        }
        try
        {
            // Ein echtes PDF öffnet Windows unmittelbar, ohne eine zweite Kopie anzulegen.
            if (OriginalDirektOeffnen(_dateiPfad))
            {
                // UseShellExecute hands the path to the shell, which starts the program registered
                // for PDF.
                Process.Start(new ProcessStartInfo(_dateiPfad) { UseShellExecute = true });
            }
            else if (_rechnung?.Quelle.PdfDaten is { } pdf)
            {
                // For any other extension (a signed .p7m, say), the PDF as loaded is passed to
                // Anhaenge.Oeffnen under the file's base name with ".pdf".
                Anhaenge.Oeffnen(Path.GetFileNameWithoutExtension(_dateiPfad) + ".pdf", pdf);
            }
        }
        catch (Exception x)
        {
            Meldung("Das Original-PDF konnte nicht geöffnet werden: " + x.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks the last extension only: "R.PDF" is true, "R.pdf.p7m" is false because its extension
    /// is ".p7m".
    /// </summary>
    internal static bool OriginalDirektOeffnen(string pfad) =>
        Path.GetExtension(pfad).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    private void XmlSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if (_rechnung == null)
        {
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "XML speichern",
            Filter = "XML-Dateien (*.xml)|*.xml",
            FileName = Dateinamen.VorschlagXml(_rechnung.Rechnung),
            InitialDirectory = _letzterOrdner ?? ""
        };
        if (dlg.ShowDialog(this) == true)
        {
            // Writes the source XML bytes, not the possibly shortened text of the XML tab.
            Speichere(dlg.FileName, _rechnung.Quelle.XmlDaten);
        }
    }

    private void AnhangOeffnen_Click(object sender, RoutedEventArgs e)
    {
        // Each attachment row puts its AnhangAnzeige into the button's Tag.
        if ((sender as FrameworkElement)?.Tag is not AnhangAnzeige a)
        {
            return;
        }
        try
        {
            Anhaenge.Oeffnen(a.Name, a.Inhalt);
        }
        catch (Exception x)
        {
            Meldung("Der Anhang konnte nicht geöffnet werden: " + x.Message, MessageBoxImage.Error);
        }
    }

    private void AnhangSpeichern_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not AnhangAnzeige a)
        {
            return;
        }
        // Example filter for "beleg.pdf": "PDF-Dateien (*.pdf)|*.pdf|Alle Dateien (*.*)|*.*".
        // Without an extension only "all files" is offered.
        var name = Anhaenge.SichererName(a.Name);
        var erw = Path.GetExtension(name);
        var dlg = new SaveFileDialog
        {
            Title = "Anhang speichern",
            FileName = name,
            Filter = string.IsNullOrEmpty(erw)
                ? "Alle Dateien (*.*)|*.*"
                : $"{erw.TrimStart('.').ToUpperInvariant()}-Dateien (*{erw})|*{erw}|Alle Dateien (*.*)|*.*",
            InitialDirectory = _letzterOrdner ?? ""
        };
        if (dlg.ShowDialog(this) == true)
        {
            Speichere(dlg.FileName, a.Inhalt);
        }
    }

    /// <summary>
    /// The folder is remembered only after a successful write. Exceptions other than IO and access
    /// errors propagate to the caller.
    /// </summary>
    private void Speichere(string pfad, byte[] inhalt)
    {
        try
        {
            File.WriteAllBytes(pfad, inhalt);
            _letzterOrdner = Path.GetDirectoryName(pfad);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Meldung("Die Datei konnte nicht gespeichert werden: " + e.Message, MessageBoxImage.Error);
        }
    }

    // -------------------------------------------------------------------
    // „Öffnen mit“ im Explorer
    // -------------------------------------------------------------------

    private void Mehr_Click(object sender, RoutedEventArgs e)
    {
        // A failed registry query counts as not registered, since SicherAbfragen returns false for
        // a bool.
        var eingetragen = SicherAbfragen(() => OeffnenMit.FuerBenutzer().IstEingetragen());
        OeffnenMitEntfernen.IsEnabled = eingetragen;
        OeffnenMitEintragen.Header = eingetragen ? "„Öffnen mit“-Eintrag aktualisieren" : "In „Öffnen mit“ eintragen";
        // Placement is set each time before opening, so the menu appears directly below the
        // button.
        MehrKnopf.ContextMenu.PlacementTarget = MehrKnopf;
        MehrKnopf.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        MehrKnopf.ContextMenu.IsOpen = true;
    }

    private void OeffnenMitEintragen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Registers the path this process is running from, as found by EigenerPfad.
            OeffnenMit.FuerBenutzer().Eintragen(EigenerPfad());
            Meldung("Der E-Rechnung Viewer steht jetzt bei XML- und PDF-Dateien im Kontextmenü unter „Öffnen mit“ zur Auswahl.\n\n" +
                    "Wenn Sie das Programm später an einen anderen Ort verschieben, tragen Sie es bitte erneut ein.",
                MessageBoxImage.Information);
        }
        catch (Exception x)
        {
            Meldung("Der Eintrag konnte nicht angelegt werden: " + x.Message, MessageBoxImage.Error);
        }
    }

    private void OeffnenMitEntfernen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            OeffnenMit.FuerBenutzer().Entfernen();
            Meldung("Der Eintrag unter „Öffnen mit“ wurde entfernt.", MessageBoxImage.Information);
        }
        catch (Exception x)
        {
            Meldung("Der Eintrag konnte nicht entfernt werden: " + x.Message, MessageBoxImage.Error);
        }
    }

    private void PruefeOeffnenMitPfad()
    {
        var eingetragen = SicherAbfragen(() => OeffnenMit.FuerBenutzer().EingetragenerPfad());
        var eigener = EigenerPfad();
        // The question is asked only when an entry exists and names a different path. A failed
        // query gives null and is ignored.
        if (eingetragen == null || string.Equals(eingetragen, eigener, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (MessageBox.Show(this,
                $"Der Eintrag „Öffnen mit“ zeigt auf einen anderen Speicherort:\n{eingetragen}\n\n" +
                $"Soll er auf dieses Programm aktualisiert werden?\n{eigener}",
                Programmname, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Reuses the click handler so success and failure messages match the menu command.
            OeffnenMitEintragen_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Any exception becomes default: null for reference types, the zero value (false, 0) for value
    /// types.
    /// </summary>
    private static T? SicherAbfragen<T>(Func<T?> abfrage)
    {
        try
        {
            return abfrage();
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// ProcessPath can be null, so the fallback builds the path from the application folder and the
    /// expected executable name.
    /// </summary>
    private static string EigenerPfad() =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, OeffnenMit.ExeName);

    private void Ueber_Click(object sender, RoutedEventArgs e)
    {
        new UeberFenster { Owner = this }.ShowDialog();
    }

    // -------------------------------------------------------------------
    // Drag & Drop
    // -------------------------------------------------------------------

    private void Fenster_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered for files and Unicode text, the two kinds Fenster_Drop handles. Handled
        // stops child controls from overriding the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Fenster_Drop(object sender, DragEventArgs e)
    {
        // Files take precedence over text, and only the first dropped file is opened.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } dateien)
        {
            await DateiOeffnenAsync(dateien[0]);
        }
        else if (e.Data.GetData(DataFormats.UnicodeText) is string text)
        {
            await LadenAsync(() => RechnungLaden.LadeAlleText(text), null);
        }
    }

    private void Meldung(string text, MessageBoxImage bild)
    {
        MessageBox.Show(this, text, Programmname, MessageBoxButton.OK, bild);
    }

    // -------------------------------------------------------------------
    // Darstellungshilfen
    // -------------------------------------------------------------------

    private sealed class HinweisAnzeige
    {
        /// <summary>
        /// Warnings get one background and border colour pair; every other note kind gets the
        /// other.
        /// </summary>
        public HinweisAnzeige(Hinweis h)
        {
            Text = h.Text;
            Hintergrund = h.Art == HinweisArt.Warnung
                ? new SolidColorBrush(Color.FromRgb(255, 244, 214))
                : new SolidColorBrush(Color.FromRgb(232, 241, 250));
            Rand = h.Art == HinweisArt.Warnung
                ? new SolidColorBrush(Color.FromRgb(227, 179, 65))
                : new SolidColorBrush(Color.FromRgb(169, 199, 232));
        }

        public string Text { get; }
        public Brush Hintergrund { get; }
        public Brush Rand { get; }
    }

    private sealed class AnhangAnzeige
    {
        /// <summary>
        /// Blank parts are left out of the description. Empty content means the attachment is only
        /// a reference, so a marker replaces the size.
        /// </summary>
        public AnhangAnzeige(string name, string? beschreibung, byte[] inhalt)
        {
            Name = Anhaenge.SichererName(name);
            Beschreibung = string.Join(" · ", new[]
                { beschreibung, inhalt.Length == 0 ? "nur Verweis, nicht eingebettet" : Groesse(inhalt.Length) }
                .Where(t => !string.IsNullOrWhiteSpace(t)));
            Inhalt = inhalt;
        }
        public string Name { get; }
        public string Beschreibung { get; }
        public byte[] Inhalt { get; }
        /// <summary>
        /// Saving needs content; opening also needs Anhaenge.DarfOeffnen to accept the name.
        /// </summary>
        public Visibility SpeichernSichtbar => Inhalt.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OeffnenSichtbar => Inhalt.Length > 0 && Anhaenge.DarfOeffnen(Name)
            ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// 500 bytes gives "1 KB" because of Math.Max. 1,048,575 gives "1023 KB", and 1,572,864
        /// gives "1,5 MB"; the point is replaced so the separator is always a comma.
        /// </summary>
        private static string Groesse(int b) =>
            b >= 1024 * 1024 ? $"{b / 1024.0 / 1024:0.0} MB".Replace('.', ',') : $"{Math.Max(1, b / 1024)} KB";
    }
}
