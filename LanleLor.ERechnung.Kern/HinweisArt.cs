/*
 * Two kinds a note can have; an unset value defaults to Info.
 */
namespace LanleLor.ERechnung.Kern;

public enum HinweisArt
{
    Info,
    Warnung,
}
