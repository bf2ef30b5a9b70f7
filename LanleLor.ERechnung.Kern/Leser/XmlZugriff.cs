using System.Globalization;
using System.Xml.Linq;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Liest Werte über kurze Pfade aus einem Dokument und merkt sich jedes berührte Element, damit am
/// Ende die gefüllten Elemente genannt werden können, die kein Leser ausgewertet hat.
/// </summary>
/// <remarks>
/// Ein Pfad besteht aus Namen, getrennt durch „/“: mit einem Präfix aus der Tabelle („cbc:ID“) oder
/// ohne Präfix für Elemente ohne Namensraum („Numero“). Ein letzter Schritt „@name“ liest ein Attribut.
/// </remarks>
internal sealed class XmlZugriff
{
    private readonly IReadOnlyDictionary<string, string> _praefixe;
    private readonly HashSet<XElement> _gelesen = [];

    public XmlZugriff(XDocument dok, IReadOnlyDictionary<string, string> praefixe)
    {
        Wurzel = dok.Root ?? throw new ArgumentException("Dokument ohne Wurzel", nameof(dok));
        _praefixe = praefixe;
    }

    public XElement Wurzel { get; }

    /// <summary>Probleme beim Lesen, etwa eine Zahl, die sich nicht lesen lässt.</summary>
    public List<string> Meldungen { get; } = [];

    /// <summary>Das erste Element auf dem Pfad, oder null; es gilt als gelesen.</summary>
    public XElement? Element(XElement? basis, string pfad) => Elemente(basis, pfad).FirstOrDefault();

    /// <summary>Alle Elemente auf dem Pfad; sie gelten als gelesen.</summary>
    public IEnumerable<XElement> Elemente(XElement? basis, string pfad)
    {
        var treffer = Suche(basis, pfad.Split('/')).ToList();
        _gelesen.UnionWith(treffer);
        return treffer;
    }

    /// <summary>Der getrimmte Text des ersten Elements oder Attributs auf dem Pfad; leer gilt als null.</summary>
    public string? Text(XElement? basis, string pfad)
    {
        var schritte = pfad.Split('/');
        if (schritte[^1].StartsWith('@'))
        {
            var traeger = schritte.Length == 1 ? basis : Suche(basis, schritte[..^1]).FirstOrDefault();
            return Leer(traeger?.Attribute(schritte[^1][1..])?.Value);
        }
        return Leer(Element(basis, pfad)?.Value);
    }

    /// <summary>Die nicht leeren, getrimmten Texte aller Elemente auf dem Pfad.</summary>
    public List<string> Texte(XElement? basis, string pfad) =>
        [.. Elemente(basis, pfad).Select(e => Leer(e.Value)).OfType<string>()];

    /// <summary>Eine Zahl mit Punkt als Dezimalzeichen; eine unlesbare Zahl wird gemeldet und ist null.</summary>
    public decimal? Dezimal(XElement? basis, string pfad)
    {
        var text = Text(basis, pfad);
        if (text is null)
        {
            return null;
        }
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert))
        {
            return wert;
        }
        Meldungen.Add($"Ungültige Zahl „{text}“ in {pfad}.");
        return null;
    }

    /// <summary>Lässt ein Element, auf Wunsch mit allen Unterelementen, als gelesen gelten.</summary>
    public void Markiere(XElement? element, bool mitUnterelementen)
    {
        if (element is null)
        {
            return;
        }
        _gelesen.Add(element);
        if (mitUnterelementen)
        {
            _gelesen.UnionWith(element.Descendants());
        }
    }

    /// <summary>Die Namen der gefüllten Elemente ohne Unterelemente, die nicht gelesen wurden.</summary>
    public List<string> NichtGelesen() =>
        [.. Wurzel.DescendantsAndSelf()
            .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && !_gelesen.Contains(e))
            .Select(Name)
            .Distinct()];

    private IEnumerable<XElement> Suche(XElement? basis, IEnumerable<string> schritte)
    {
        IEnumerable<XElement> stufe = basis is null ? [] : [basis];
        foreach (var schritt in schritte)
        {
            var name = XName(schritt);
            stufe = stufe.SelectMany(e => e.Elements(name));
        }
        return stufe;
    }

    private XName XName(string schritt)
    {
        var doppelpunkt = schritt.IndexOf(':');
        return doppelpunkt < 0
            ? System.Xml.Linq.XName.Get(schritt)
            : System.Xml.Linq.XName.Get(schritt[(doppelpunkt + 1)..], _praefixe[schritt[..doppelpunkt]]);
    }

    /// <summary>Der Name mit dem Präfix aus der Tabelle, so wie die Leser ihn schreiben.</summary>
    private string Name(XElement e)
    {
        var praefix = _praefixe.FirstOrDefault(p => p.Value == e.Name.NamespaceName && e.Name.Namespace != XNamespace.None).Key;
        return praefix is null ? e.Name.LocalName : praefix + ":" + e.Name.LocalName;
    }

    private static string? Leer(string? s)
    {
        var t = s?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }
}
