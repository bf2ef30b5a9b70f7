using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Die erkannte Rechnungs-XML einer Datei: Format, Text und Dokument, dazu die Herkunft aus einem
/// PDF samt dessen weiteren eingebetteten Dateien.
/// </summary>
/// <param name="Format">Das erkannte Format.</param>
/// <param name="Xml">Die XML als Text, für den Reiter XML.</param>
/// <param name="Dokument">Das gelesene Dokument.</param>
/// <param name="AusPdf">Ob die XML in einem PDF eingebettet war.</param>
/// <param name="XmlNameImPdf">Der Name der eingebetteten XML-Datei im PDF, sonst null.</param>
/// <param name="PdfAnhaenge">Die übrigen im PDF eingebetteten Dateien.</param>
public sealed record XmlQuelle(
    QuellFormat Format,
    string Xml,
    XDocument? Dokument,
    bool AusPdf,
    string? XmlNameImPdf,
    IReadOnlyList<Anhang> PdfAnhaenge)
{
    /// <summary>Die Bytes der Rechnungs-XML, wie „XML speichern“ sie schreibt.</summary>
    public byte[] XmlDaten { get; init; } = [];

    /// <summary>Die Bytes des PDFs, in das die XML eingebettet war (auch aus einer signierten Datei), sonst null.</summary>
    public byte[]? PdfDaten { get; init; }

    /// <summary>Das Ergebnis der Signaturprüfung einer signierten Datei (.p7m), sonst null.</summary>
    public Hinweis? Signatur { get; init; }
}
