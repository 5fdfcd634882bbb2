/*
 * Checks how speed is computed from distance and time, and how it is formatted for German display.
 */
using System.Globalization;
using Tacho.Models;
using Xunit;

namespace Tacho.Tests;

public class TempoTests
{
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    [Fact]
    public void Geschwindigkeit_ist_Abstand_durch_Zeit_und_null_ohne_Zeit()
    {
        Assert.Equal(0.606, Tempo.MeterProSekunde(250, 412_300), 3);
        // A duration of zero gives 0 instead of dividing by zero.
        Assert.Equal(0, Tempo.MeterProSekunde(250, 0));
    }

    [Theory]
    [InlineData(Einheit.MeterProSekunde, "0,606 m/s")]
    [InlineData(Einheit.KilometerProStunde, "2,18 km/h")]
    public void Anzeige_in_beiden_Einheiten(Einheit einheit, string erwartet)
    {
        // 0.6064 m/s is shown with three decimals. Times 3.6 it is 2.183 km/h, which is shown with
        // two.
        Assert.Equal(erwartet, Tempo.MitEinheit(Tempo.MeterProSekunde(250, 412_300), einheit, Deutsch));
    }

    [Fact]
    public void Detail_zeigt_Dauer_und_Abstand()
    {
        // The duration of 412 300 µs is shown as seconds with four decimals.
        Assert.Equal("0,4123 s · 250 mm", Tempo.Detail(412_300, 250, Deutsch));
    }
}
