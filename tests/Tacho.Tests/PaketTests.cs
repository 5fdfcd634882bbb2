/*
 * Checks how ErgebnisPaket and StatusPaket turn raw 12-byte device packets into records, and that
 * shorter input is refused.
 */
using Tacho.Models;
using Xunit;

namespace Tacho.Tests;

public class PaketTests
{
    [Fact]
    public void Ergebnis_aus_dem_Geraet_gibt_die_Geschwindigkeit()
    {
        // Run 7, 412 300 µs, 250 mm, direction 1; byte 11 is not read.
        byte[] d = [7, 0, 0, 0, 0x8C, 0x4A, 0x06, 0x00, 0xFA, 0x00, 1, 0xFF];

        var p = ErgebnisPaket.Auspacken(d);

        Assert.Equal(new ErgebnisPaket(7, 412_300, 250, 1), p);
        // 250 mm over 412 300 µs is 0.6064 m/s, which matches 0.606 to three decimals.
        Assert.Equal(0.606, p.MeterProSekunde, 3);
    }

    [Theory]
    [InlineData(0, false, false)]
    [InlineData(1, true, false)]
    [InlineData(2, false, true)]
    public void Status_liest_Felder_und_Zustand(byte zustand, bool fahrtLaeuft, bool gestartet)
    {
        // Beam 1 interrupted, beam 2 clear, first 2, 1 000 000 µs, 250 mm, 513 runs.
        byte[] d = [1, 0, zustand, 2, 0x40, 0x42, 0x0F, 0x00, 0xFA, 0x00, 0x01, 0x02];

        var p = StatusPaket.Auspacken(d);

        // Only the state byte varies between cases: 0 sets neither flag, 1 sets fahrtLaeuft and 2
        // sets gestartet, while every other field stays as given.
        Assert.Equal(new StatusPaket(true, false, fahrtLaeuft, 2, 1_000_000, 250, 513, gestartet), p);
    }

    [Fact]
    public void Zu_kurze_Pakete_werden_abgelehnt()
    {
        // Eleven bytes, one fewer than the packets above, must make both parsers throw.
        var d = new byte[11];

        Assert.Throws<ArgumentException>(() => StatusPaket.Auspacken(d));
        Assert.Throws<ArgumentException>(() => ErgebnisPaket.Auspacken(d));
    }
}
