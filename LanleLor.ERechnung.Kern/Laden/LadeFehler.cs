namespace LanleLor.ERechnung.Kern.Laden;

/// <summary>
/// Eine Datei kann nicht als E-Rechnung geladen werden. <see cref="Exception.Message"/> ist die
/// deutsche Meldung für die Nutzerin oder den Nutzer, <see cref="Details"/> die technische Ursache.
/// </summary>
public sealed class LadeFehler : Exception
{
    public LadeFehler(string meldung)
        : base(meldung)
    {
    }

    public LadeFehler(string meldung, string? details)
        : base(meldung)
    {
        Details = details;
    }

    public LadeFehler(string meldung, string? details, Exception? inner)
        : base(meldung, inner)
    {
        Details = details;
    }

    /// <summary>Die technische Ursache, oder null.</summary>
    public string? Details { get; }
}
