using LanleLor.ERechnung.Kern;

namespace LanleLor.ERechnung.Tests;

public class UblTests
{
    [Fact]
    public void XRechnungUblWirdGelesenUndAngezeigt()
    {
        var (g, html) = Beispiel.Lade("xrechnung-ubl.xml");
        var r = g.Rechnung;

        Assert.Equal("XRechnung 3.0 · UBL Invoice", g.ProfilText);
        Assert.Equal("RE-2025-0042", r.Nummer);
        Assert.Equal(new DateOnly(2025, 3, 14), r.Datum);
        Assert.Equal("Holzwerk Breisgau GmbH", r.Verkaeufer.Name);
        Assert.Equal("DE123456789", r.Verkaeufer.UStIdNr);
        Assert.Equal("Stadt Lörrach", r.Kaeufer.Name);
        Assert.Equal(["Montage Spielgerät", "Eichenbohle 3 m"], r.Positionen.Select(p => p.Bezeichnung));
        Assert.Equal([20m, 4m], r.Positionen.Select(p => p.Menge));
        var steuer = Assert.Single(r.Steuern);
        Assert.Equal((19m, 1700m, 323m), (steuer.Satz!.Value, steuer.Basis, steuer.Betrag));
        Assert.Equal((1700m, 323m, 2023m, 2023m), (r.Summen.Netto, r.Summen.Steuer, r.Summen.Brutto, r.Summen.Zahlbetrag));
        Assert.Equal("DE89370400440532013000", Assert.Single(r.Zahlung.Konten).Iban);
        // Every filled element is read, and the totals add up: no notice at all.
        Assert.Empty(g.Hinweise);

        Assert.Contains("Holzwerk Breisgau GmbH", html);
        Assert.Contains("RE-2025-0042", html);
        Assert.Contains("Eichenbohle 3 m", html);
        Assert.Contains("2.023,00&nbsp;€", html);
        Assert.Contains("DE89 3704 0044 0532 0130 00", html);
        Assert.Contains("14.03.2025", html);
        Assert.Contains("19&nbsp;%", html);
    }
}
