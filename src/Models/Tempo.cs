using System.Globalization;

namespace Tacho.Models;

/// <summary>
/// All conversions between distance, time and speed units are done here.
/// </summary>
public static class Tempo
{
    /// <summary>
    /// Die eine Rechnung im Programm: v = s / Δt. Für <c>dtUs == 0</c> ergibt sie 0.
    /// </summary>
    public static double MeterProSekunde(ushort abstandMm, uint dtUs)
        => dtUs is 0 ? 0 : abstandMm / 1000.0 / (dtUs / 1_000_000.0);

    /// <summary>
    /// Any unit other than km/h leaves the value in m/s.
    /// </summary>
    public static double InEinheit(double meterProSekunde, Einheit einheit) => einheit switch
    {
        Einheit.KilometerProStunde => meterProSekunde * 3.6,
        _ => meterProSekunde,
    };

    /// <summary>
    /// km/h gets two decimals and m/s gets three, so the shown precision is about the same.
    /// </summary>
    public static string Zahl(double meterProSekunde, Einheit einheit, CultureInfo kultur)
        => einheit == Einheit.KilometerProStunde
            ? (meterProSekunde * 3.6).ToString("F2", kultur)
            : meterProSekunde.ToString("F3", kultur);

    public static string Kuerzel(Einheit einheit) => einheit switch
    {
        Einheit.KilometerProStunde => "km/h",
        _ => "m/s",
    };

    /// <summary>
    /// Example: 0.606 m/s in km/h under de-DE gives "2,18 km/h".
    /// </summary>
    public static string MitEinheit(double meterProSekunde, Einheit einheit, CultureInfo kultur)
        => Zahl(meterProSekunde, einheit, kultur) + " " + Kuerzel(einheit);

    /// <summary>
    /// Dauer in Sekunden und Abstand in Millimetern als eine Zeile.
    /// </summary>
    public static string Detail(uint dtUs, ushort abstandMm, CultureInfo kultur)
        => (dtUs / 1_000_000.0).ToString("F4", kultur) + " s · " + abstandMm.ToString(kultur) + " mm";
}
