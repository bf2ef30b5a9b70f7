using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleLor.ERechnung.Viewer;

/// <summary>Was der Viewer tun soll.</summary>
internal enum Modus
{
    /// <summary>Das Fenster zeigen; ohne Datei das leere Fenster.</summary>
    Fenster,

    /// <summary>Ohne Fenster: lesen, die Ansicht in einer PDF-Datei ablegen, beenden.</summary>
    Pdf,
}

/// <param name="Modus">Was der Viewer tun soll, siehe <see cref="Modus"/>.</param>
/// <param name="Datei">Die E-Rechnung zum Anzeigen, oder null, wenn keine mitgegeben wurde.</param>
/// <param name="Ziel">Die PDF-Ausgabedatei, nur wenn <see cref="Modus"/> Pdf ist.</param>
internal sealed record Aufruf(Modus Modus, string? Datei, string? Ziel)
{
    /// <summary>Deutet die Kommandozeile.</summary>
    /// <remarks>
    /// <code>
    /// LanleLor.ERechnung.Viewer.exe                                          Fenster
    /// LanleLor.ERechnung.Viewer.exe rechnung.xml                              in Anzeige öffnen
    /// LanleLor.ERechnung.Viewer.exe --pdf rechnung.xml ansicht.pdf            nur die Pdf-Ansicht
    /// </code>
    /// </remarks>
    public static Aufruf Parse(IReadOnlyList<string> args)
    {
        // "--pdf" counts only as the first argument and in any letter case; anywhere else it is
        // skipped like every other "--" option and window mode follows.
        if (args.Count >= 1 && args[0].Equals("--pdf", StringComparison.OrdinalIgnoreCase))
        {
            // PDF mode takes exactly an input and an output file; a missing or extra argument is
            // an error, never a guess.
            if (args.Count != 3)
            {
                throw new ArgumentException(
                    "Aufruf: LanleLor.ERechnung.Viewer.exe --pdf <Eingabedatei> <Ausgabe.pdf>");
            }

            return new Aufruf(Modus.Pdf, args[1], args[2]);
        }

        // Ein Argument, das mit "--" beginnt, ist kein Dateiname und wird übergangen.
        string? datei = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        // Without a non-option argument Datei is null and the empty window opens; of several file
        // names only the first is used.
        return new Aufruf(Modus.Fenster, datei, null);
    }
}
