/*
 * Checks the mean and the spread, and that each returns null when there are too few values.
 */
using Tacho.Models;
using Xunit;

namespace Tacho.Tests;

public class StatistikTests
{
    [Fact]
    public void Mittelwert_und_Streuung_ueber_die_Fahrten()
    {
        double[] werte = [1, 2, 3];

        Assert.Equal(2, Statistik.Mittelwert(werte));
        // The squared deviations 1 + 0 + 1 = 2, divided by n − 1 = 2, give a root of 1. Dividing
        // by n would give about 0.816.
        Assert.Equal(1, Statistik.Streuung(werte));
    }

    [Fact]
    public void Ohne_Werte_nichts_und_eine_Fahrt_hat_keine_Streuung()
    {
        Assert.Null(Statistik.Mittelwert([]));
        Assert.Null(Statistik.Streuung([]));
        Assert.Equal(0.5, Statistik.Mittelwert([0.5]));
        Assert.Null(Statistik.Streuung([0.5]));
    }
}
