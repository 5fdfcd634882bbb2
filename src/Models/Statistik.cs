using System;
using System.Collections.Generic;
using System.Linq;

namespace Tacho.Models;

/// <summary>
/// Kennzahlen über die abgeschlossenen Fahrten.
/// </summary>
public static class Statistik
{
    /// <summary>Der Durchschnitt der Werte, oder null ohne Werte.</summary>
    public static double? Mittelwert(IReadOnlyCollection<double> werte)
        => werte.Count is 0 ? null : werte.Average();

    /// <summary>
    /// Die Standardabweichung über n Fahrten, mit n−1 im Nenner, sonst ist der geschätzte
    /// Wert etwas zu klein. Unter zwei Werten null.
    /// </summary>
    public static double? Streuung(IReadOnlyCollection<double> werte)
    {
        // With one value the n−1 divisor would be zero.
        if (werte.Count < 2) return null;
        var mittel = werte.Average();
        // Example: for the values 1, 2 and 3 the mean is 2, the sum of squares is 2, divided by 2
        // gives 1, so the result is 1.
        return Math.Sqrt(werte.Sum(w => (w - mittel) * (w - mittel)) / (werte.Count - 1));
    }
}
