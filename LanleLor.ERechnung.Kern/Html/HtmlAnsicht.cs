/*
 * Renders a loaded invoice into one self-contained HTML string. Erzeuge writes the document head,
 * with a stylesheet read lazily from an embedded resource, a content security policy and a print
 * footer. It then calls the section writers in a fixed order: header, title, notes, line items,
 * document-level charges and allowances, taxes and totals, payment, party details, attachments and
 * technical footer. All of them append to one Schreiber, which holds the output buffer and the
 * invoice currency. Roh writes markup unchanged, while Text, Mehrzeilig, Zeile and Titel escape
 * invoice content. Helpers turn codes into readable text through Codes and Format and drop empty
 * values, so rows and sections with nothing to show are left out.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using LanleLor.ERechnung.Kern.Laden;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Html;

/// <summary>
/// Menschenlesbare Ansicht einer elektronischen Rechnung.
/// </summary>
/// <remarks>
/// Ein einziges, <b>in sich geschlossenes</b> HTML-Dokument: Stil im <c>style</c>-Block,
/// sonst nichts – keine Schriften, keine Bilder, keine Skripte, gar
/// nichts aus dem Netz. Öffnet in jedem Browser, kommt ohne eine einzige Datei aus, taugt
/// zum Betrachten, Ausdrucken (Druckstil mit <c>@page</c>) und zur Archivierung.
/// </remarks>
public static partial class HtmlAnsicht
{
    // Der Stil wird beim ersten Zugriff gelesen – und nicht schon beim Laden der Klasse,
    // damit ein Fehler im Paket nicht das Einlesen einer ganz anderen Rechnung verhindert.
    private static readonly Lazy<string> Stil = new(() =>
    {
        // GetManifestResourceStream returns null for an unknown resource name, and that becomes an
        // InvalidOperationException. Because this runs inside the Lazy, the failure surfaces on
        // the first Erzeuge call rather than when the type loads. With Lazy's default
        // thread-safety mode, later calls rethrow the same cached exception.
        using var strom = Assembly.GetExecutingAssembly().GetManifestResourceStream("Html.ansicht.css")
            ?? throw new InvalidOperationException("ansicht.css fehlt");
        // The stylesheet is decoded as UTF-8 and later inserted verbatim into the style element.
        using var leser = new StreamReader(strom, Encoding.UTF8);
        return leser.ReadToEnd();
    });

    /// <summary>Erzeugt die Ansicht aus einer geladenen Rechnung.</summary>
    public static string Erzeuge(GeladeneRechnung g)
    {
        ArgumentNullException.ThrowIfNull(g);
        var r = g.Rechnung;
        // One writer serves the whole document; it carries the invoice currency, so every w.Betrag
        // and w.Preis call formats in r.Waehrung.
        var w = new Schreiber(r.Waehrung);

        // A missing type code is looked up as "380".
        var rechnungsart = Codes.Rechnungsart(r.ArtCode ?? "380");
        // An empty lookup result, or one equal to the raw code, counts as no translation. The
        // title then falls back to "Gutschrift" or "Rechnung", depending on IstGutschrift.
        if (string.IsNullOrEmpty(rechnungsart) || rechnungsart == r.ArtCode) {
            rechnungsart = r.IstGutschrift ? "Gutschrift" : "Rechnung";
        }

        w.Roh("<!DOCTYPE html>\n<html lang=\"de\">\n<head>\n<meta charset=\"utf-8\">\n");
        // default-src 'none' stops the browser from fetching anything. Only inline styles and
        // data: images are allowed, which keeps the document from loading external content.
        w.Roh("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\">\n");
        w.Roh("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title goes through Text, so invoice content is escaped. Trim removes the trailing
        // space when the number is empty, turning "Rechnung " into "Rechnung".
        w.Roh("<title>").Text((rechnungsart + " " + r.Nummer).Trim()).Roh("</title>\n<style>\n");
        w.Roh(Stil.Value);
        // Builds the print footer from the seller name (or trade name) and type plus number,
        // dropping blank parts. For seller S and number 17 this gives "S · Rechnung 17"; with no
        // number it is just "S".
        var fusszeile = string.Join(" · ", new[] { r.Verkaeufer.Name ?? r.Verkaeufer.Handelsname,
                                          string.IsNullOrEmpty(r.Nummer) ? null : rechnungsart + " " + r.Nummer }
                                          .Where(t => !string.IsNullOrWhiteSpace(t)));
        // The footer sits inside the style element, where HTML entities are not decoded. It is
        // therefore written as a CSS string through CssText, and placed in the bottom-left
        // page-margin box of the @page rule.
        w.Roh("\n@page { @bottom-left { content: ").Roh(CssText(fusszeile)).Roh("; } }\n</style>\n</head>\n<body>\n<main class=\"blatt\">\n");

        // The XRechnung flag comes from an ordinal prefix check on the profile text, and only
        // changes the buyer-reference label in the header.
        Kopf(w, r, g.ProfilText.StartsWith("XRechnung", StringComparison.Ordinal));
        // Each writer appends to w, so this call order is the order of the sections in the output.
        Titel(w, r, rechnungsart);
        Hinweise(w, r);
        Positionen(w, r);
        BelegZuAbschlaege(w, r);
        SteuerUndSummen(w, r);
        ZahlungsBlock(w, r);
        WeitereAngaben(w, r);
        AnhangListe(w, r);
        Technik(w, g);

        w.Roh("</main>\n</body>\n</html>\n");
        return w.ToString();
    }

    // ---------------------------------------------------------------- Kopfbereich

    private static void Kopf(Schreiber w, Rechnung r, bool xrechnung)
    {
        // The header holds the seller block: name, optional differing trade name, address lines
        // and contact lines.
        w.Roh("<header class=\"kopf\">\n");

        // Absenderblock in üblicher Geschäftsbrieffolge: Firmenname, Anschrift, Kontakt.
        var k = r.Verkaeufer;
        // The name falls back to the trade name. If both are null, Text writes nothing and the div
        // stays empty.
        w.Roh("<div class=\"verkaeufer-name\">").Text(k.Name ?? k.Handelsname).Roh("</div>\n");
        w.Roh("<div class=\"verkaeufer-adresse\">");
        // The trade name gets its own line only when both names exist and differ, so the same name
        // is never shown twice.
        if (k.Handelsname != null && k.Name != null && k.Handelsname != k.Name) {
            w.Zeile(k.Handelsname);
        }
        // Passing mitLand: true makes AdressZeilen append the country, except for DE.
        AdressZeilen(w, k.Anschrift, mitLand: true);
        var kontakt = k.Kontakt;
        // Zeile skips null and blank values, so each missing contact field simply produces no
        // line.
        if (kontakt != null && !kontakt.IstLeer) {
            w.Zeile(kontakt.Name);
            w.Zeile(kontakt.Telefon is null ? null : "Tel. " + kontakt.Telefon);
            w.Zeile(kontakt.Email);
        }
        w.Roh("</div>\n</header>\n");

        // Anschrift links, Rechnungsdaten rechts – üblicher Geschäftsbrief.
        w.Roh("<section class=\"anschrift-und-daten\">\n<div class=\"empfaenger\">\n");
        // The one-line sender line above the recipient address joins seller name, first address
        // line and "postal code city" with " · ". Unlike the header, it uses Name only, without
        // the trade-name fallback.
        var absender = string.Join(" · ", new[] { k.Name, k.Anschrift?.Zeile1, OrtZeile(k.Anschrift) }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (absender.Length > 0) {
            w.Roh("<div class=\"absenderzeile\">").Text(absender).Roh("</div>\n");
        }
        var empf = r.Kaeufer;
        w.Roh("<div class=\"adresse\">");
        // The buyer name is marked with the "stark" class.
        w.Zeile(empf.Name, "stark");
        if (empf.Handelsname != null && empf.Handelsname != empf.Name) {
            w.Zeile(empf.Handelsname);
        }
        var empfKontakt = empf.Kontakt;
        // The contact name is written only when the contact and its name are both non-null.
        if (empfKontakt?.Name is { } kontaktName) {
            w.Zeile(kontaktName);
        }
        AdressZeilen(w, empf.Anschrift, mitLand: true);
        w.Roh("</div>\n</div>\n");

        // These are the label/value pairs of the invoice data table, in display order. Values may
        // be null; the filter below drops them, so only present fields get a row.
        var daten = new List<(string Name, string? Wert)> {
            ("Rechnungsnummer", r.Nummer),
            ("Rechnungsdatum", D(r.Datum)),
            ("Lieferdatum", D(r.Lieferdatum)),
            ("Leistungszeitraum", Zeitraum(r.ZeitraumVon, r.ZeitraumBis)),
            ("Fällig am", D(r.Faelligkeit)),
            (xrechnung ? "Leitweg-ID / Käuferreferenz" : "Käuferreferenz", r.Kaeuferreferenz),
            ("Bestellnummer", r.Bestellnummer),
            ("Auftragsnummer", r.Auftragsnummer),
            ("Vertragsnummer", r.Vertragsnummer),
            ("Projekt", Verbinde(" ", r.Projektnummer, r.Projektname)),
            ("Lieferschein", r.Lieferavis),
            ("Wareneingang", r.Wareneingang),
            ("Ausschreibung / Los", r.Ausschreibung),
            ("Objektkennung", KennungText(r.Objektkennung)),
            ("Buchungsreferenz", r.Buchungsreferenz),
            ("Steuerzeitpunkt", D(r.Steuerzeitpunkt) ?? SteuerzeitpunktText(r.SteuerzeitpunktCode)),
            ("Kundennummer", r.Kaeufer.Kennungen.FirstOrDefault()?.Wert)
        };
        // Each preceding invoice adds its own row, with " vom <date>" appended when a date is
        // given.
        foreach (var vorgaenger in r.Vorgaengerrechnungen) {
            daten.Add(("Vorherige Rechnung", vorgaenger.Datum is { } d ? vorgaenger.Nummer + " vom " + Format.Datum(d) : vorgaenger.Nummer));
        }

        w.Roh("<table class=\"rechnungsdaten\">\n");
        // Rows whose value is null, empty or whitespace are skipped.
        foreach (var (name, wert) in daten.Where(d => !string.IsNullOrWhiteSpace(d.Wert))) {
            w.Roh("<tr><th>").Text(name).Roh("</th><td>").Text(wert).Roh("</td></tr>\n");
        }
        w.Roh("</table>\n</section>\n");
    }

    // ----------------------------------------------------------------- Rechnungsdaten

    private static void Titel(Schreiber w, Rechnung r, string titel)
    {
        // The heading is the invoice type text, followed by a "Nr." span when a number exists.
        w.Roh("<h1 class=\"titel\">").Text(titel);
        if (!string.IsNullOrWhiteSpace(r.Nummer)) {
            w.Roh(" <span class=\"nummer\">Nr. ").Text(r.Nummer).Roh("</span>");
        }
        w.Roh("</h1>\n");
    }

    private static void Hinweise(Schreiber w, Rechnung r)
    {
        // Without notes the whole section is omitted.
        if (r.Hinweise.Count == 0) {
            return;
        }
        w.Roh("<section class=\"hinweise\">\n");
        foreach (var h in r.Hinweise) {
            w.Roh("<p>");
            // A topic label with a trailing colon is written only when ThemaText yields text for
            // the note's topic.
            if (ThemaText(h.Thema) is { } thema) {
                w.Roh("<span class=\"thema\">").Text(thema).Roh(":</span> ");
            }
            // Line breaks in the note become <br>, and each line is escaped separately.
            w.Mehrzeilig(h.Text).Roh("</p>\n");
        }
        w.Roh("</section>\n");
    }

    // ----------------------------------------------------------------- Positionen

    private static void Positionen(Schreiber w, Rechnung r)
    {
        // No items means no table at all, not even its header.
        if (r.Positionen.Count == 0) {
            return;
        }
        w.Roh("<table class=\"positionen\">\n<thead><tr><th class=\"pos\">Pos.</th><th class=\"bez\">Bezeichnung</th>" +
              "<th class=\"zahl\">Menge</th><th class=\"einheit\">Einheit</th><th class=\"zahl\">Einzelpreis</th>" +
              "<th class=\"zahl ust\">USt.</th><th class=\"zahl\">Betrag</th></tr></thead>\n<tbody>\n");

        // Die Pos.-Spalte zeigt die eigene Kennung der Position, nicht die fortlaufende
        // Zählung der Oberposition. Eingerückt werden Unterpositionen immer.
        //
        // Keine Rekursion: Unterpositionen dürfen nach der Norm Unterpositionen haben, und
        // eine tief verschachtelte Datei würde den Aufruf zum Überlaufen bringen. Ein
        // Stapel mit Position und Tiefe vermeidet das – und bewahrt dabei die
        // Reihenfolge der Nummern: Kinder `1.1` und `1.2` stehen untereinander, nicht nach
        // allen anderen Ebenen-1-Positionen.
        var stapel = new Stack<(Position Position, int Tiefe)>();
        // The top-level items are pushed in reverse so that the first one is on top and is popped
        // first.
        for (var i = r.Positionen.Count - 1; i >= 0; i--) {
            stapel.Push((r.Positionen[i], 0));
        }
        // Each pop writes one row, then pushes that item's children in reverse. As a result
        // children follow their parent directly, in order. For items 1 (children 1.1, 1.2) and 2,
        // the rows come out as 1, 1.1, 1.2, 2.
        while (stapel.Count > 0) {
            var (p, tiefe) = stapel.Pop();
            PositionsZeile(w, r, p, tiefe);
            for (var i = p.Unterpositionen.Count - 1; i >= 0; i--) {
                stapel.Push((p.Unterpositionen[i], tiefe + 1));
            }
        }

        w.Roh("</tbody>\n</table>\n");
    }

    private static void PositionsZeile(Schreiber w, Rechnung r, Position p, int ebene)
    {
        // Nesting depth becomes a CSS class capped at 6, so depth 9 yields "unter ebene-6".
        // Top-level rows use the "position" class instead.
        w.Roh(ebene == 0 ? "<tr class=\"position\">" : $"<tr class=\"unter ebene-{Math.Min(ebene, 6)}\">");
        // IDs longer than six characters get the extra "lang" class.
        w.Roh(p.Id.Length > 6 ? "<td class=\"pos lang\">" : "<td class=\"pos\">").Text(p.Id).Roh("</td><td class=\"bez\">");

        // The visible name is Bezeichnung, else Beschreibung, else empty.
        w.Roh("<div class=\"bezeichnung\">").Text(p.Bezeichnung ?? p.Beschreibung ?? "").Roh("</div>");
        // The description gets its own block only when a name exists as well; otherwise it was
        // already used as the name above.
        if (p.Bezeichnung != null && p.Beschreibung != null) {
            w.Roh("<div class=\"beschreibung\">").Mehrzeilig(p.Beschreibung).Roh("</div>");
        }

        // These are optional detail fragments. Null entries are kept here and removed before the
        // fragments are joined into one " · " separated line.
        var details = new List<string?> {
            p.ArtikelnrVerkaeufer is null ? null : "Art.-Nr. " + p.ArtikelnrVerkaeufer,
            p.ArtikelnrKaeufer is null ? null : "Ihre Art.-Nr. " + p.ArtikelnrKaeufer,
            p.Standardkennung is null ? null : KennungText(p.Standardkennung, "Kennung"),
        };
        var zeit = Zeitraum(p.ZeitraumVon, p.ZeitraumBis);
        details.Add(zeit is null ? null : "Zeitraum " + zeit);
        details.Add(p.Bestellposition is null ? null : "Bestellposition " + p.Bestellposition);
        details.Add(p.Objektkennung is null ? null : "Objekt " + KennungText(p.Objektkennung));
        details.Add(p.Kontierung is null ? null : "Kontierung " + p.Kontierung);
        details.Add(p.Herkunftsland is null ? null : "Herkunft " + Codes.Land(p.Herkunftsland));
        details.AddRange(p.Klassifizierungen.Select(k => KennungText(k, "Klassifizierung")));
        // Attributes and additional details are both rendered as "Name: Wert", attributes first.
        details.AddRange(p.Merkmale.Concat(p.Zusatzangaben).Select(m => m.Name + ": " + m.Wert));

        // A base quantity is mentioned only when it is set and not 1. For 100 it reads "Preis je
        // 100 <unit>", using the base-quantity unit if given and otherwise the item unit.
        if (p.Basismenge is { } bm && bm != 1m) {
            details.Add("Preis je " + Format.Menge(bm) + " " + Codes.Einheit(p.BasismengeEinheit ?? p.Einheit));
        }
        // The list price is shown, with the discount appended only when one is present; both use
        // price formatting.
        if (p.Bruttopreis is { } brutto) {
            details.Add("Listenpreis " + w.Preis(brutto)
                      + (p.Preisnachlass is { } n ? ", Nachlass " + w.Preis(n) : ""));
        }
        foreach (var z in p.ZuAbschlaege) {
            details.Add(ZuAbschlagText(z, w));
        }

        // Fragments that are null or blank are dropped; if none remain, no details div is written.
        var mitText = details.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
        if (mitText.Count > 0) {
            w.Roh("<div class=\"details\">");
            w.Text(string.Join(" · ", mitText));
            w.Roh("</div>");
        }
        if (p.Notiz != null) {
            w.Roh("<div class=\"notiz\">").Mehrzeilig(p.Notiz).Roh("</div>");
        }

        w.Roh("</td>");
        w.Roh("<td class=\"zahl\">").Text(Format.Menge(p.Menge)).Roh("</td>");
        // The unit cell shows the readable unit name, and its title attribute carries the raw unit
        // code.
        w.Roh("<td class=\"einheit\"").Titel(p.Einheit).Roh(">").Text(Codes.Einheit(p.Einheit)).Roh("</td>");
        w.Roh("<td class=\"zahl\">").Text(w.Preis(p.Preis)).Roh("</td>");
        // The tax cell shows the short form from SteuerKurz, with the full category name as its
        // title.
        w.Roh("<td class=\"zahl ust\"").Titel(Codes.Steuerkategorie(p.SteuerKategorie))
            .Roh(">").Text(SteuerKurz(p.SteuerKategorie, p.SteuerSatz)).Roh("</td>");
        w.Roh("<td class=\"zahl betrag\">").Text(w.Betrag(p.Betrag)).Roh("</td></tr>\n");
    }

    private static void BelegZuAbschlaege(Schreiber w, Rechnung r)
    {
        // Without document-level charges or allowances, neither heading nor table is written.
        if (r.ZuAbschlaege.Count == 0) {
            return;
        }
        w.Roh("<h2>Zu- und Abschläge</h2>\n<table class=\"zuabschlaege\">\n" +
              "<thead><tr><th>Art</th><th>Grund</th><th class=\"zahl\">Basis</th><th class=\"zahl\">Prozent</th>" +
              "<th class=\"zahl ust\">USt.</th><th class=\"zahl\">Betrag</th></tr></thead>\n<tbody>\n");
        foreach (var z in r.ZuAbschlaege) {
            w.Roh("<tr><td>").Text(z.IstZuschlag ? "Zuschlag" : "Abschlag").Roh("</td><td>").Text(GrundText(z)).Roh("</td>");
            // A missing basis or percentage leaves its cell empty.
            w.Roh("<td class=\"zahl\">").Text(z.Basis is { } b ? w.Betrag(b) : "").Roh("</td>");
            w.Roh("<td class=\"zahl\">").Text(z.Prozent is { } p ? Format.Prozent(p) : "").Roh("</td>");
            w.Roh("<td class=\"zahl ust\">").Text(z.SteuerKategorie is null ? "" : SteuerKurz(z.SteuerKategorie, z.SteuerSatz)).Roh("</td>");
            // Non-negative amounts get "+ " for a charge or "− " (Unicode minus) for an allowance;
            // a negative amount gets no prefix. An allowance of 5 thus shows as "− " plus the
            // formatted 5.
            w.Roh("<td class=\"zahl betrag\">").Text((z.Betrag >= 0 ? (z.IstZuschlag ? "+ " : "− ") : "") + w.Betrag(z.Betrag)).Roh("</td></tr>\n");
        }
        w.Roh("</tbody>\n</table>\n");
    }

    // -------------------------------------------------------------- Gesamt Summen

    private static void SteuerUndSummen(Schreiber w, Rechnung r)
    {
        // The tax breakdown and the totals column are written side by side in one section.
        var sum = r.Summen;
        w.Roh("<section class=\"steuer-und-summen\">\n");

        // Steuer nach Art und Satz gesplittet.
        w.Roh("<div class=\"steuern\">\n");
        // The breakdown table appears only when tax rows exist; its enclosing div is written
        // either way.
        if (r.Steuern.Count > 0) {
            w.Roh("<table class=\"steuertabelle\">\n<thead><tr><th>Steuer</th><th class=\"zahl\">Satz</th>" +
                  "<th class=\"zahl\">Netto</th><th class=\"zahl\">Steuer</th></tr></thead>\n<tbody>\n");
            foreach (var t in r.Steuern) {
                w.Roh("<tr><td>").Text(SteuerName(t.Steuerart, t.Kategorie));
                // Joins the free-text exemption reason and the readable text of the exemption code
                // with " – ", skipping whichever is missing.
                var grund = Verbinde(" – ", t.Befreiungsgrund, t.BefreiungsCode is null ? null : Codes.Befreiungsgrund(t.BefreiungsCode));
                // If the code's text equals the free text, that text is shown once, as "X" instead
                // of "X – X".
                if (grund != null && t.BefreiungsCode != null && t.Befreiungsgrund != null
                    && Codes.Befreiungsgrund(t.BefreiungsCode) == t.Befreiungsgrund) {
                    grund = t.Befreiungsgrund;
                }
                if (grund != null) {
                    w.Roh("<div class=\"befreiung\">").Text(grund).Roh("</div>");
                }
                // A missing rate leaves the rate cell empty.
                w.Roh("</td><td class=\"zahl\">").Text(t.Satz is { } sz ? Format.Prozent(sz) : "").Roh("</td>");
                w.Roh("<td class=\"zahl\">").Text(w.Betrag(t.Basis)).Roh("</td><td class=\"zahl\">")
                    .Text(w.Betrag(t.Betrag)).Roh("</td></tr>\n");
            }
            w.Roh("</tbody>\n</table>\n");
        }
        w.Roh("</div>\n");

        // Ein nicht ausgefüllter Zwischenschritt wird weggelassen.
        var zeilen = new List<(string Name, decimal? Betrag, string Klasse, string Vorzeichen)> {
            ("Summe Positionen", sum.Positionen, "", ""),
            ("Abschläge", sum.Abschlaege, "", "− "),
            ("Zuschläge", sum.Zuschlaege, "", "+ "),
            ("Gesamtbetrag netto", sum.Netto, "zwischensumme", ""),
            (SummenSteuerName(r), sum.Steuer, "", "+ "),
            ("Gesamtbetrag brutto", sum.Brutto, "zwischensumme", ""),
            ("Bereits gezahlt", sum.Vorauszahlung, "", "− "),
            ("Einbehalt / Abzug", sum.Einbehalt, "", "− "),
            ("Rundung", sum.Rundung, "", "")
        };

        w.Roh("<table class=\"summen\">\n");
        // Rows with no amount are skipped. Zero is skipped only for the optional adjustment rows,
        // so positions, net, tax and gross totals appear even when they are 0.
        foreach (var (name, betrag, klasse, vorzeichen) in zeilen) {
            // The "or" patterns apply to name, and the whole match is combined with the zero test
            // by &&.
            if (betrag is null || (betrag == 0m && name is "Abschläge" or "Zuschläge" or "Bereits gezahlt" or "Einbehalt / Abzug" or "Rundung")) {
                continue;
            }
            w.Roh(klasse.Length > 0 ? "<tr class=\"" + klasse + "\">" : "<tr>");
            // The sign prefix is written only for non-negative amounts. A tax of 19 shows as "+ 19
            // …", while a negative rounding amount carries no prefix.
            w.Roh("<th>").Text(name).Roh("</th><td class=\"zahl\">")
                .Text((betrag >= 0 ? vorzeichen : "") + w.Betrag(betrag.Value)).Roh("</td></tr>\n");
        }

        // Steuerbetrag zusätzlich in der abweichenden Steuerwährung.
        if (sum.SteuerInSteuerwaehrung is { } steuerAmtlich && r.SteuerWaehrung is not null) {
            // This extra row appears only when both the amount in tax currency and the tax
            // currency are set. It is formatted with Format.Betrag in that currency rather than
            // the writer's invoice currency.
            w.Roh("<tr class=\"klein\"><th>").Text(SummenSteuerName(r) + " in " + r.SteuerWaehrung)
                .Roh("</th><td class=\"zahl\">").Text(Format.Betrag(steuerAmtlich, r.SteuerWaehrung)).Roh("</td></tr>\n");
        }

        // For the four named kinds, the label is the description or the kind itself. Any other
        // kind is labelled "Drittforderung", with the description in parentheses when present.
        foreach (var d in r.Drittzahlungen) {
            w.Roh("<tr><th>").Text(d.Art is "Suplidos" or "Finanzierungskosten" or "Belastung" or "Abzug"
                ? (d.Beschreibung ?? d.Art)
                : "Drittforderung" + (d.Beschreibung == null ? "" : " (" + d.Beschreibung + ")"))
                .Roh("</th><td class=\"zahl\">").Text((d.Betrag >= 0 ? "+ " : "") + w.Betrag(d.Betrag))
                .Roh("</td></tr>\n");
        }

        // The final amount appears only when set, labelled as a credit-note amount when
        // IstGutschrift is true.
        if (sum.Zahlbetrag is { } zahl) {
            w.Roh("<tr class=\"zahlbetrag\"><th>").Text(r.IstGutschrift ? "Gutschriftsbetrag" : "Zahlbetrag")
                .Roh("</th><td class=\"zahl\">").Text(w.Betrag(zahl)).Roh("</td></tr>\n");
        }
        w.Roh("</table>\n</section>\n");
    }

    // -------------------------------------------------------------- Zahlung / weitere Angaben

    private static void ZahlungsBlock(Schreiber w, Rechnung r)
    {
        var z = r.Zahlung;

        // Machine-readable discount lines are cut out of the terms text and turned into sentences;
        // the structured discount entries are appended after them.
        var (skonto, bedingungen) = SkontoAusBedingungen(z.Bedingungen, w);
        skonto.AddRange(z.Skonto);

        // Multi-value rows are joined with "\n", which Abschnitt turns into <br> through
        // Mehrzeilig.
        var zeilen = new List<(string Name, string? Wert)> {
            ("Zahlungsbedingungen", bedingungen),
            ("Skonto", skonto.Count == 0 ? null : string.Join("\n", skonto)),
            ("Fällig am", D(r.Faelligkeit)),
            // Zahlungsart: Code als Klartext, dazu der eigene Text, wenn er davon abweicht.
            ("Zahlungsart", z.ArtCode == null && z.ArtText == null ? null
                : Verbinde(" – ", z.ArtCode == null ? null : Codes.Zahlungsart(z.ArtCode),
                                        z.ArtText != Codes.Zahlungsart(z.ArtCode) ? z.ArtText : null)),
            ("Verwendungszweck", z.Verwendungszweck)
        };
        // Each account yields its own "Bankverbindung" row made of holder, account and BIC lines.
        foreach (var konto in z.Konten) {
            var wert = new StringBuilder();
            if (konto.Inhaber != null) {
                wert.Append("Kontoinhaber: ").Append(konto.Inhaber).Append('\n');
            }
            // Values that pass the IstIban shape test are formatted as an IBAN; anything else is
            // shown raw with the "Konto:" label.
            wert.Append(IstIban(konto.Iban) ? "IBAN: " + Format.Iban(konto.Iban) : "Konto: " + konto.Iban);
            if (konto.Bic != null) {
                wert.Append("\nBIC: ").Append(konto.Bic);
            }
            zeilen.Add(("Bankverbindung", wert.ToString()));
        }
        if (z.KartenNummer != null) {
            zeilen.Add(("Karte", Verbinde(", ", "Nr. " + z.KartenNummer, z.KartenInhaber)));
        }
        // The direct-debit row appears when either the mandate or the debited account is present;
        // an IBAN-shaped account is formatted.
        if (z.Mandat != null || z.Lastschriftkonto != null) {
            zeilen.Add(("Lastschrift", Verbinde("\n",
                z.Mandat is null ? null : "Mandatsreferenz: " + z.Mandat,
                z.Lastschriftkonto is null ? null : "Belastetes Konto: " + (IstIban(z.Lastschriftkonto) ? Format.Iban(z.Lastschriftkonto) : z.Lastschriftkonto))));
        }
        zeilen.Add(("Gläubiger-ID", z.GlaeubigerId));
        // Abschnitt drops empty rows, and drops the whole payment section when none are left.
        Abschnitt(w, "Zahlung", "zahlung", zeilen);
    }

    private static void WeitereAngaben(Schreiber w, Rechnung r)
    {
        // Seller and buyer are listed without name and address, which the header already shows.
        // Payee and tax representative below include them.
        var abschnitte = new List<(string Titel, List<(string, string?)> Zeilen)> {
            ("Rechnungssteller", ParteiZeilen(r.Verkaeufer, false)),
            ("Rechnungsempfänger", ParteiZeilen(r.Kaeufer, false))
        };
        if (r.Zahlungsempfaenger is { } zp) {
            abschnitte.Add(("Zahlungsempfänger", ParteiZeilen(zp, true)));
        }
        if (r.Steuervertreter is { } sv) {
            abschnitte.Add(("Steuervertreter", ParteiZeilen(sv, true)));
        }
        if (r.Lieferung is { } lf) {
            abschnitte.Add(("Lieferung", new List<(string, string?)> {
                ("Empfänger", lf.Name),
                ("Lieferort", KennungText(lf.Ort)),
                ("Anschrift", AdresseText(lf.Anschrift)),
                ("Lieferdatum", D(lf.Datum))
            }));
        }
        // Only sections with at least one non-blank value are kept. If none remain, not even the
        // surrounding section element is written.
        var mitText = abschnitte.Where(a => a.Zeilen.Any(z => !string.IsNullOrWhiteSpace(z.Item2))).ToList();
        if (mitText.Count == 0) {
            return;
        }
        w.Roh("<section class=\"weitere\">\n");
        foreach (var (titel, zeilen) in mitText) {
            // These blocks use h3 headings, one level below the payment section's h2.
            Abschnitt(w, titel, "block", zeilen, 3);
        }
        w.Roh("</section>\n");
    }

    // ------------------------------------------------------------------ Anhänge / Technik

    /// <summary>Listet die Anlagen der Rechnung mit Name, Beschreibung, Typ und Größe auf.</summary>
    private static void AnhangListe(Schreiber w, Rechnung r)
    {
        if (r.Anhaenge.Count == 0) {
            return;
        }
        w.Roh("<h2>Anlagen</h2>\n<table class=\"anlagen\">\n<thead><tr><th>Datei / Kennung</th><th>Beschreibung</th>" +
              "<th>Typ</th><th class=\"zahl\">Größe</th></tr></thead>\n<tbody>\n");
        foreach (var a in r.Anhaenge) {
            w.Roh("<tr><td>").Text(a.Dateiname);
            // An external URI is shown as escaped text in its own div, not as a link.
            if (a.ExterneUri != null) {
                w.Roh("<div class=\"uri\">").Text(a.ExterneUri).Roh("</div>");
            }
            w.Roh("</td><td>").Text(a.Beschreibung).Roh("</td><td>").Text(a.MimeTyp).Roh("</td><td class=\"zahl\">");
            // The size comes from the embedded content. Without content the cell reads "extern"
            // when a URI exists, and is otherwise empty.
            w.Text(a.Inhalt.Length > 0 ? Groesse(a.Inhalt.Length) : (a.ExterneUri is null ? "" : "extern"));
            w.Roh("</td></tr>\n");
        }
        w.Roh("</tbody>\n</table>\n");
    }

    private static void Technik(Schreiber w, GeladeneRechnung g)
    {
        var r = g.Rechnung;
        w.Roh("<footer class=\"technik\">");
        // Profil, Spezifikation (sofern nicht schon im Profil genannt) und Prozess.
        var spez = r.Spezifikation != null && !g.ProfilText.Contains(r.Spezifikation, StringComparison.Ordinal)
            ? r.Spezifikation : null;
        // The footer joins profile, specification and process with " · ", leaving out missing
        // parts.
        w.Text(Verbinde(" · ", "Elektronische Rechnung: " + g.ProfilText, spez, r.Prozess) ?? "");
        w.Roh("</footer>\n");
    }

    // ------------------------------------------------------------------ Hilfsbausteine

    private static List<(string, string?)> ParteiZeilen(Partei p, bool adresse)
    {
        // Rows with null values are added freely here; Abschnitt filters them out later.
        var zeilen = new List<(string, string?)>();
        // The name and address rows come first, and only when the caller asks for them.
        if (adresse) {
            zeilen.Add(("Name", p.Name));
            zeilen.Add(("Anschrift", AdresseText(p.Anschrift)));
        }
        if (p.Handelsname != null && p.Handelsname != p.Name) {
            zeilen.Add(("Handelsname", p.Handelsname));
        }
        zeilen.Add(("USt-IdNr.", p.UStIdNr));
        zeilen.Add(("Steuernummer", p.Steuernummer));
        zeilen.Add(("Register", p.Registernummer));
        zeilen.Add(("Rechtliche Angaben", p.Rechtsform));
        // Each party identifier becomes its own "Kennung" row.
        foreach (var k in p.Kennungen) {
            zeilen.Add(("Kennung", KennungText(k)));
        }
        if (p.ElektronischeAdresse != null) {
            // The electronic address is wrapped in a Kennung so its scheme is rendered the same
            // way as other identifiers.
            zeilen.Add(("Elektronische Adresse", KennungText(new Kennung(p.ElektronischeAdresse, p.ElektronischeAdresseSchema))));
        }
        if (p.Kontakt is { } k2 && !k2.IstLeer) {
            // All contact details go into one multi-line value: name, "Tel. …" and e-mail, each on
            // its own line.
            zeilen.Add(("Kontakt", Verbinde("\n", k2.Name, k2.Telefon is null ? null : "Tel. " + k2.Telefon, k2.Email)));
        }
        return zeilen;
    }

    private static void Abschnitt(Schreiber w, string titel, string klasse,
                                  List<(string Name, string? Wert)> zeilen, int ebene = 2)
    {
        // Blank rows are removed first. A section left without rows is not written, heading
        // included.
        var gefuellt = zeilen.Where(z => !string.IsNullOrWhiteSpace(z.Wert)).ToList();
        if (gefuellt.Count == 0) {
            return;
        }
        // The class and heading level are inserted unescaped; callers pass fixed strings and small
        // numbers, with level 2 by default.
        w.Roh($"<section class=\"{klasse}\">\n<h{ebene}>").Text(titel).Roh($"</h{ebene}>\n<table class=\"angaben\">\n");
        foreach (var (name, wert) in gefuellt) {
            // The null-forgiving operator relies on the blank filter above.
            w.Roh("<tr><th>").Text(name).Roh("</th><td>").Mehrzeilig(wert!).Roh("</td></tr>\n");
        }
        w.Roh("</table>\n</section>\n");
    }

    private static void AdressZeilen(Schreiber w, Anschrift? a, bool mitLand)
    {
        // A missing or empty address produces no lines.
        if (a is null || a.IstLeer) {
            return;
        }
        w.Zeile(a.Zeile1); w.Zeile(a.Zeile2); w.Zeile(a.Zeile3);
        w.Zeile(OrtZeile(a));
        w.Zeile(a.Region);
        // Inlandslieferungen sind der Standard – `DE` erläutert die Rechnung dort nicht.
        if (mitLand && a.Land != null && !a.Land.Equals("DE", StringComparison.OrdinalIgnoreCase)) {
            w.Zeile(Codes.Land(a.Land).ToUpperInvariant());
        }
    }

    /// <summary>
    /// Yields "PLZ Ort", or whichever of the two exists, or null when both are blank.
    /// </summary>
    private static string? OrtZeile(Anschrift? a)
        => Verbinde(" ", a?.Plz, a?.Ort);

    /// <summary>
    /// Unlike AdressZeilen, this text form keeps the country even for DE, does not upper-case it
    /// and separates lines with "\n".
    /// </summary>
    private static string? AdresseText(Anschrift? a)
    {
        if (a is null || a.IstLeer) {
            return null;
        }
        return Verbinde("\n", a.Zeile1, a.Zeile2, a.Zeile3, OrtZeile(a), a.Region,
                        a.Land is null ? null : Codes.Land(a.Land));
    }

    private static string? KennungText(Kennung? k, string? praefix = null)
    {
        if (k is null) {
            return null;
        }
        // A non-blank scheme is translated and appended in parentheses, so value 123 with scheme S
        // becomes "123 (<text for S>)". The prefix, when given, goes in front with a space.
        var schema = string.IsNullOrWhiteSpace(k.Schema) ? null : Codes.KennungsSchema(k.Schema);
        var text = schema is null ? k.Wert : k.Wert + " (" + schema + ")";
        return praefix is null ? text : praefix + " " + text;
    }

    private static string ZuAbschlagText(ZuAbschlag z, Schreiber w)
    {
        var art = z.IstZuschlag ? "Zuschlag" : "Abschlag";
        var grund = GrundText(z);
        // The sign comes from IstZuschlag alone, not from the amount. An allowance with reason R
        // of 10, at 5 % of 200, reads "Abschlag (R): −10 (5 % von 200)", with the numbers
        // formatted by Format.
        var text = $"{art}{(grund.Length > 0 ? " (" + grund + ")" : "")}: {(z.IstZuschlag ? "+" : "−")}{w.Betrag(z.Betrag)}";
        if (z.Prozent is { } p && z.Basis is { } b) {
            text += $" ({Format.Prozent(p)} von {w.Betrag(b)})";
        }
        return text;
    }

    private static string GrundText(ZuAbschlag z)
    {
        // Charges and allowances are looked up in separate code lists.
        var codeText = z.GrundCode is null ? null
            : z.IstZuschlag ? Codes.Zuschlagsgrund(z.GrundCode) : Codes.Abschlagsgrund(z.GrundCode);
        // A lookup that merely returns the code counts as no translation.
        if (codeText == z.GrundCode) {
            codeText = null;
        }
        // Preference order is free text, then code text, then the raw code, then an empty string,
        // so the result is never null.
        return z.Grund ?? codeText ?? z.GrundCode ?? "";
    }

    /// <summary>
    /// For value-added tax only the category name is shown. Other tax types show their own name,
    /// plus the category unless it is "S".
    /// </summary>
    private static string SteuerName(string art, string kategorie)
        => Codes.IstUmsatzsteuer(art)
            ? Codes.Steuerkategorie(kategorie)
            : Codes.Steuerart(art) + (kategorie == "S" ? "" : " – " + Codes.Steuerkategorie(kategorie));

    /// <summary>
    /// Beschriftung der Steuersumme in der Summentabelle: die Steuerart der Rechnung, bei
    /// mehreren Steuerarten generisch, ohne Steuerzeilen Umsatzsteuer.
    /// </summary>
    private static string SummenSteuerName(Rechnung r)
    {
        // Identical display names collapse into one. No tax rows gives "Umsatzsteuer", one name
        // gives that name, and two or more give "Steuern".
        var arten = r.Steuern.Select(t => Codes.Steuerart(t.Steuerart)).Distinct().ToList();
        return arten.Count switch { 0 => "Umsatzsteuer", 1 => arten[0], _ => "Steuern" };
    }

    /// <summary>Kompakter Steuersatztext für Tabellen.</summary>
    private static string? SteuerKurz(string? kategorie, decimal? satz)
        => kategorie switch {
            "S" => satz is { } p ? Format.Prozent(p) : "",
            "Z" => "0\u00A0%",
            "E" => "frei",
            "AE" => "RC",
            "K" => "igL",
            "G" => "Export",
            "O" => "n.\u00A0stb.",
            _ => satz is { } p ? Format.Prozent(p) : kategorie,
        };

    /// <summary>
    /// Codes 3 and 5 both mean the invoice date. Unknown codes are returned unchanged, and null
    /// stays null.
    /// </summary>
    private static string? SteuerzeitpunktText(string? code)
        => code switch { "3" or "5" => "Rechnungsdatum", "35" => "Lieferdatum", "432" => "Zahlungsdatum", "29" => "Fälligkeitsdatum", null => null, _ => code };

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant. A null topic falls through to the
    /// last arm and returns null.
    /// </summary>
    private static string? ThemaText(string? thema)
        => thema?.ToUpperInvariant() switch {
            // Themencodes als Klartext; unbekannte kurze Codes erscheinen als „Hinweis (Code)“,
            // alles andere unverändert.
            "" => null,
            "AAI" => "Allgemeine Information",
            "ACB" => "Zusätzliche Information",
            "ADU" => "Hinweis",
            "AAB" => "Zahlungsbedingungen",
            "ABL" => "Rechtliche Hinweise",
            "REG" => "Regulatorische Information",
            "TXD" => "Steuerliche Hinweise",
            "CUS" => "Zollinformation",
            "PMD" or "PMT" => "Zahlungsinformation",
            "SUR" => "Anmerkung des Verkäufers",
            "AAK" => "Preisbedingungen",
            "ACY" => "Unternehmensangaben",
            "BLU" => "Abfallhinweis",
            { Length: <= 3 } c when c.All(char.IsLetterOrDigit) => "Hinweis (" + thema + ")",
            _ => thema,
        };

    /// <summary>Maschinenlesbare Skontozeile im Zahlungstext (<c>#SKONTO#TAGE=…#PROZENT=…#</c>).</summary>
    [GeneratedRegex(@"^#SKONTO#(?<felder>[^\r\n]*?)#?\s*$", RegexOptions.Multiline)]
    private static partial Regex SkontoZeile();

    /// <summary>Ersetzt maschinenlesbare Skontobedingungen im Zahlungstext durch lesbare Skontozeilen.</summary>
    private static (List<string> Skonto, string? Bedingungen) SkontoAusBedingungen(string? bedingungen, Schreiber w)
    {
        // A new list is returned on every call, so the caller can append structured discount
        // entries to it.
        var skonto = new List<string>();
        // With blank terms there are no discount lines, and the terms row stays empty.
        if (string.IsNullOrWhiteSpace(bedingungen)) {
            return (skonto, null);
        }
        // Each matched line is either replaced by an empty string, once it has become a discount
        // sentence, or returned unchanged when its fields are incomplete.
        var uebrig = SkontoZeile().Replace(bedingungen, m => {
            // Fields are split on "#", then on the first "=" only. Keys are trimmed and
            // upper-cased, so "tage" matches. Parts without "=" are ignored; of a repeated key
            // the first wins.
            var felder = m.Groups["felder"].Value.Split('#', StringSplitOptions.RemoveEmptyEntries)
                          .Select(f => f.Split('=', 2))
                          .Where(f => f.Length == 2)
                          .DistinctBy(f => f[0].Trim().ToUpperInvariant())
                          .ToDictionary(f => f[0].Trim().ToUpperInvariant(), f => f[1].Trim());

            // TAGE and PROZENT are both required. PROZENT must parse with the invariant culture,
            // so "2.00" works and "2,00" does not. TAGE is not validated and is inserted as text.
            if (!(felder.TryGetValue("TAGE", out var tage) && felder.TryGetValue("PROZENT", out var prozenttext) &&
                  decimal.TryParse(prozenttext, NumberStyles.Float, CultureInfo.InvariantCulture, out var prozent))) {
                return m.Value;
            }
            // TAGE=14 and PROZENT=2 give "<2 %> Skonto bei Zahlung innerhalb von 14 Tagen", with
            // the percentage formatted by Format.Prozent.
            var text = Format.Prozent(prozent) + " Skonto bei Zahlung innerhalb von " + tage + " Tagen";
            // A parseable BASISBETRAG adds the base amount, formatted in the invoice currency.
            if (felder.TryGetValue("BASISBETRAG", out var basis) && decimal.TryParse(basis, NumberStyles.Float, CultureInfo.InvariantCulture, out var basisbetrag)) {
                text += " (Basis " + w.Betrag(basisbetrag) + ")";
            }
            skonto.Add(text);
            return "";
        });
        // Removes the blank lines left by removed discount lines, along with any trailing "\r".
        // The rest is rejoined with "\n", or becomes null when nothing remains.
        uebrig = string.Join("\n", uebrig.Split('\n').Select(z => z.TrimEnd('\r')).Where(z => z.Trim().Length > 0));
        return (skonto, uebrig.Length == 0 ? null : uebrig);
    }

    /// <summary>
    /// This checks only the shape: at least 15 characters, two letters, then two digits, so "DE"
    /// followed by 20 digits qualifies. No checksum is verified.
    /// </summary>
    private static bool IstIban(string s)
        => s.Length >= 15 && char.IsLetter(s[0]) && char.IsLetter(s[1]) && char.IsDigit(s[2]) && char.IsDigit(s[3]);

    /// <summary>
    /// Decimal Math.Round rounds halves to even. For example, 1023 gives "1023 Byte", 2560 gives
    /// 2.5, which becomes "2 KB", and 1572864 gives "1,5 MB" as formatted by Format.Menge.
    /// </summary>
    private static string Groesse(int bytes)
        => bytes < 1024 ? $"{bytes} Byte"
            : bytes < 1024 * 1024 ? Format.Menge(Math.Round(bytes / 1024m, 0)) + " KB"
            : Format.Menge(Math.Round(bytes / 1024m / 1024m, 1)) + " MB";

    /// <summary>
    /// A missing date yields null, which makes the row using it disappear.
    /// </summary>
    private static string? D(DateOnly? d) => d is { } x ? Format.Datum(x) : null;

    /// <summary>
    /// Both dates give "von – bis", a start alone gives "ab …", an end alone gives "bis …", and
    /// neither gives null.
    /// </summary>
    private static string? Zeitraum(DateOnly? von, DateOnly? bis)
        => von is { } a && bis is { } b ? Format.Datum(a) + " – " + Format.Datum(b)
           : von is { } nurVon ? "ab " + Format.Datum(nurVon)
           : bis is { } nurBis ? "bis " + Format.Datum(nurBis)
           : null;

    /// <summary>
    /// Blank parts are dropped; null is returned when nothing remains, which lets callers leave out
    /// whole rows.
    /// </summary>
    private static string? Verbinde(string trenner, params string?[] teile)
    {
        var gefuellt = teile.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return gefuellt.Count == 0 ? null : string.Join(trenner, gefuellt);
    }

    /// <summary>
    /// Each writing method returns the same instance, so calls can be chained onto one shared
    /// buffer.
    /// </summary>
    private sealed class Schreiber
    {
        /// <summary>
        /// The currency used by Betrag and Preis; it may be null.
        /// </summary>
        private string? _waehrung;
        private readonly StringBuilder _sb;

        public Schreiber(string? waehrung)
        {
            _waehrung = waehrung;
            // The initial capacity of 64 K characters avoids repeated regrowth for typical
            // invoices.
            _sb = new StringBuilder(64 * 1024);
        }

        /// <summary>Roher HTML-Text (ausschließlich aus eigenem, konstantem Material).</summary>
        public Schreiber Roh(string s)
        {
            // Appended without escaping, so only fixed markup or the stylesheet belong here.
            _sb.Append(s);
            return this;
        }

        /// <summary>Freier Text: Der XML-Eingang ist nicht vertrauenswürdig.</summary>
        public Schreiber Text(string? s)
        {
            // Null and empty strings write nothing.
            if (string.IsNullOrEmpty(s)) {
                return this;
            }
            // Control characters are removed, except line feed and tab.
            var sauber = OhneSteuerzeichen(s);
            for (var i = 0; i < sauber.Length; i++) {
                var z = sauber[i];
                switch (z) {
                    // Quotes are escaped as well, so the same method serves element content and
                    // attribute values alike.
                    case '&': _sb.Append("&amp;"); break;
                    case '<': _sb.Append("&lt;"); break;
                    case '>': _sb.Append("&gt;"); break;
                    case '"': _sb.Append("&quot;"); break;
                    case '\'': _sb.Append("&#39;"); break;
                    case '\u00A0': _sb.Append("&nbsp;"); break; // Zusammenziehen im Zeilenumbruch verhindern
                    default: _sb.Append(z); break;
                }
            }
            return this;
        }

        /// <summary>Freier Mehrzeilentext mit Zeilenumbrüchen.</summary>
        public Schreiber Mehrzeilig(string s)
        {
            // "\r\n" is normalised first. Each line is escaped on its own and the lines are joined
            // with <br>, so "a\r\nb" becomes "a<br>b".
            var teile = s.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < teile.Length; i++) {
                if (i > 0) {
                    Roh("<br>");
                }
                Text(teile[i]);
            }
            return this;
        }

        /// <summary>Eine Zeile als <c>div</c>; leere Werte entfallen.</summary>
        public Schreiber Zeile(string? s, string? klasse = null)
        {
            // Blank values produce no div at all, not an empty one.
            if (!string.IsNullOrWhiteSpace(s)) {
                Roh(klasse is null ? "<div>" : "<div class=\"" + klasse + "\">").Text(s).Roh("</div>");
            }
            return this;
        }

        public Schreiber Titel(string? s)
        {
            // Quotes in the value are written as &quot;, so the value stays inside the attribute.
            if (!string.IsNullOrWhiteSpace(s)) {
                Roh(" title=\"").Text(s).Roh("\"");
            }
            return this;
        }

        public string Betrag(decimal d)
            => Format.Betrag(d, _waehrung);

        public string Preis(decimal d)
            => Format.Preis(d, _waehrung);

        public override string ToString()
            => _sb.ToString();

        /// <summary>
        /// When no control character is present, the input string is returned as is, without
        /// building a new one.
        /// </summary>
        private static string OhneSteuerzeichen(string s)
            => s.Any(char.IsControl)
                ? new string(s.Where(c => !char.IsControl(c) || c == '\n' || c == '\t').ToArray())
                : s;
    }

    /// <summary>
    /// Schreibt <paramref name="s"/> als CSS-String in Anführungszeichen.
    /// Steuer- und Sonderzeichen laufen in den gültigen CSS-Hex-Escape.
    /// </summary>
    private static string CssText(string s)
    {
        // The result includes the surrounding double quotes.
        var sb = new StringBuilder("\"");
        foreach (var z in s) {
            // Each matching character becomes a backslash, its hex code and a space, for example
            // '"' → "\22 " and '<' → "\3C ". The space ends the escape so that following hex
            // digits are not absorbed. Without a literal '<' the text cannot close the style
            // element.
            if (z == '"' || z == '\\' || z == '&' || z == '<' || z == '>' || char.IsControl(z)) {
                sb.Append('\\').Append(((int)z).ToString("X", CultureInfo.InvariantCulture)).Append(' ');
            }
            else {
                sb.Append(z);
            }
        }
        return sb.Append('"').ToString();
    }
}
