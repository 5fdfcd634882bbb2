/*
 * Checks that CsvExport writes a header row and then one semicolon-separated, CRLF-terminated line
 * per run, sorted by number, with decimals in the given culture and the direction byte shown as an
 * arrow.
 */
using System.Globalization;
using Tacho.Models;
using Xunit;

namespace Tacho.Tests;

public class CsvExportTests
{
    [Fact]
    public void Export_sortiert_nach_Nummer_mit_deutschen_Dezimalen_nur_beim_Tempo()
    {
        var zeit = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(2));
        Messung[] fahrten =
        [
            new() { Nummer = 12, Zeitpunkt = zeit.AddMinutes(1), DauerUs = 500_000, AbstandMm = 1250, Richtung = 1 },
            new() { Nummer = 3, Zeitpunkt = zeit, DauerUs = 412_300, AbstandMm = 250, Richtung = 0 },
        ];

        // Run 3: 0.25 m over 0.4123 s gives 0.6064 m/s, and times 3.6 gives 2.183 km/h. Run 12:
        // 1.25 m over 0.5 s gives 2.5 m/s, or 9 km/h.
        var csv = CsvExport.Erzeugen(fahrten, CultureInfo.GetCultureInfo("de-DE"));

        // Run 12 follows run 3, so the sort is numeric rather than textual. Direction 0 prints as
        // 1→2 and direction 1 as 2→1.
        Assert.Equal(
            "Nummer;Zeitpunkt;Dauer_s;Abstand_mm;v_m_s;v_km_h;Richtung\r\n" +
            "3;2024-05-01T12:00:00+02:00;0,412300;250;0,6064;2,183;1→2\r\n" +
            "12;2024-05-01T12:01:00+02:00;0,500000;1250;2,5000;9,000;2→1\r\n",
            csv);
    }
}
