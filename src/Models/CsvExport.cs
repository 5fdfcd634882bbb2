using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tacho.Models;

/// <summary>
/// Baut aus den Fahrten eine CSV-Datei:
/// <list type="bullet">
/// <item>Trennzeichen ist das Semikolon, weil die Zahlen je nach Kultur ein Komma als
///       Dezimaltrennzeichen bekommen und CSV mit Komma dann nicht mehr auseinanderhält,
///       wo Zahl und Trennzeichen sitzen.</item>
/// <item>Zeilenende ist CRLF, wie es Windows-Programme erwarten.</item>
/// <item>Zweimal dieselben Fahrten, dieselben Zahlen, also kann man vergleichen.</item>
/// </list>
/// </summary>
public static class CsvExport
{
    /// <summary>
    /// Columns must stay in the same order as the fields appended in Erzeugen.
    /// </summary>
    public const string Kopfzeile = "Nummer;Zeitpunkt;Dauer_s;Abstand_mm;v_m_s;v_km_h;Richtung";

    /// <param name="kultur">
    /// Nur für Dauer und Geschwindigkeiten. Nummer, Zeitstempel und Abstand schreiben
    /// wir immer gleich, damit Exporte vergleichbar bleiben.
    /// </param>
    public static string Erzeugen(IEnumerable<Messung> fahrten, CultureInfo kultur)
    {
        var invariant = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(Kopfzeile).Append("\r\n");

        // Sorted by number, so the same runs always give the same file whatever order they come
        // in.
        foreach (var m in fahrten.OrderBy(f => f.Nummer))
        {
            // The timestamp keeps its offset, for example 2024-05-01T12:00:00+02:00, so runs from
            // different time zones stay apart.
            sb.Append(m.Nummer.ToString(invariant)).Append(';')
              .Append(m.Zeitpunkt.ToString("yyyy-MM-dd'T'HH:mm:sszzz", invariant)).Append(';')
              .Append(m.DauerSekunden.ToString("F6", kultur)).Append(';')
              .Append(m.AbstandMm.ToString(invariant)).Append(';')
              .Append(m.MeterProSekunde.ToString("F4", kultur)).Append(';')
              .Append(m.KilometerProStunde.ToString("F3", kultur)).Append(';')
              .Append(m.Richtung == 0 ? "1→2" : "2→1").Append("\r\n");
        }

        return sb.ToString();
    }
}
