/*
 * Checks that VerlaufSpeicher round-trips runs through verlauf.json, returns an empty list when
 * the file is missing, and keeps an unreadable file as a .kaputt copy.
 */
using Tacho.Models;
using Tacho.Services;
using Xunit;

namespace Tacho.Tests;

public class VerlaufSpeicherTests
{
    private static readonly string Datei = Path.Combine(Speicherort.Ordner, "verlauf.json");

    [Fact]
    public async Task Gespeicherte_Fahrten_kommen_gleich_zurueck()
    {
        var fahrten = VerlaufSpeicher.Beispiele();

        // Using separate instances makes Laden read the file rather than anything held in memory.
        await new VerlaufSpeicher().SpeichernAsync(fahrten);
        var geladen = new VerlaufSpeicher().Laden();

        Assert.Equal(fahrten.Select(Werte), geladen.Select(Werte));
        // Only the measured values are stored, not the derived speeds.
        Assert.DoesNotContain(nameof(Messung.MeterProSekunde), File.ReadAllText(Datei));
    }

    [Fact]
    public void Ohne_Datei_ist_der_Verlauf_leer()
    {
        File.Delete(Datei);

        Assert.Empty(new VerlaufSpeicher().Laden());
    }

    [Fact]
    public void Kaputte_Datei_gibt_leeren_Verlauf_und_bleibt_als_Kopie()
    {
        File.WriteAllText(Datei, "[{kaputt");

        Assert.Empty(new VerlaufSpeicher().Laden());
        Assert.Equal("[{kaputt", File.ReadAllText(Datei + ".kaputt"));
    }

    /// <summary>
    /// Runs are compared by their stored fields alone, so the check does not rest on Messung's own
    /// equality.
    /// </summary>
    private static (int, DateTimeOffset, uint, ushort, byte) Werte(Messung m)
        => (m.Nummer, m.Zeitpunkt, m.DauerUs, m.AbstandMm, m.Richtung);
}
