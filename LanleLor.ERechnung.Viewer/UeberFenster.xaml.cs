/*
 * Fills the about window with a version line built from assembly attributes and two text boxes
 * loaded from embedded resources through Ressource.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace LanleLor.ERechnung.Viewer;

/// <summary>
/// Über und Nutzungsbedingungen, aus eingebetteten Textdateien.
/// </summary>
public partial class UeberFenster : Window
{
    public UeberFenster()
    {
        InitializeComponent();

        Assembly assembly = Assembly.GetExecutingAssembly();
        // The informational version is cut at the first '+', so 1.2.0+abc shows as 1.2.0; without
        // that attribute, the first three parts of the assembly version are used.
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3);
        string? urheberrecht = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
        VersionText.Text = $"Version {version} · {urheberrecht}";

        Bedingungen.Text = Ressource("NUTZUNGSBEDINGUNGEN.md");
        Hinweise.Text = Ressource("THIRD-PARTY-NOTICES.md");
    }

    internal static string Ressource(string name)
    {
        using Stream? strom = Assembly.GetExecutingAssembly().GetManifestResourceStream("Texte." + name);
        if (strom is null)
        {
            // A missing resource yields empty text instead of an exception, so the window still
            // opens.
            return "";
        }

        using var leser = new StreamReader(strom, leaveOpen: false);
        return leser.ReadToEnd();
    }
}
