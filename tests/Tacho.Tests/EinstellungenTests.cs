/*
 * Checks that Einstellungen raises Geaendert only when a value really changes, writes the unit to
 * einstellungen.json, and falls back to its defaults when that file cannot be parsed.
 */
using Tacho.Models;
using Tacho.Services;
using Xunit;

namespace Tacho.Tests;

public class EinstellungenTests
{
    private static readonly string Datei = Path.Combine(Speicherort.Ordner, "einstellungen.json");

    [Fact]
    public void Neue_Einheit_wird_einmal_gemeldet_und_bleibt_gespeichert()
    {
        // Removing the file makes the constructor start from the defaults.
        File.Delete(Datei);
        var einstellungen = new Einstellungen();
        var meldungen = 0;
        einstellungen.Geaendert += (_, _) => meldungen++;

        einstellungen.Einheit = Einheit.KilometerProStunde;
        einstellungen.Einheit = Einheit.KilometerProStunde;

        Assert.Equal(1, meldungen);
        // A fresh instance has to read the unit back from the file, which proves it was saved.
        Assert.Equal(Einheit.KilometerProStunde, new Einstellungen().Einheit);
    }

    [Fact]
    public void Fehlerhafte_Datei_laesst_die_Vorgaben()
    {
        File.WriteAllText(Datei, "{ nicht json");

        var einstellungen = new Einstellungen();

        Assert.Equal(Einheit.MeterProSekunde, einstellungen.Einheit);
        Assert.Equal(Design.System, einstellungen.Design);
    }
}
