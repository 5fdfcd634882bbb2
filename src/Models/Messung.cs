using System;
using System.Text.Json.Serialization;

namespace Tacho.Models;

/// <summary>
/// Eine abgeschlossene Fahrt über die Messstrecke.
///
/// Gespeichert werden die rohen Werte; die Geschwindigkeit ist daraus abgeleitet
/// (<see cref="Tempo"/>).
/// </summary>
public sealed class Messung
{
    /// <summary>Laufende Nummer der Fahrt.</summary>
    public required int Nummer { get; init; }

    public required DateTimeOffset Zeitpunkt { get; init; }

    /// <summary>Die Zeit zwischen den beiden Strahlen in Mikrosekunden.</summary>
    public required uint DauerUs { get; init; }

    /// <summary>
    /// The distance between the beams in millimetres, up to 65535.
    /// </summary>
    public required ushort AbstandMm { get; init; }

    /// <summary>0 = Strahl 1 zuerst, also von Sensor 1 zu Sensor 2.</summary>
    public required byte Richtung { get; init; }

    /// <summary>
    /// Derived values carry JsonIgnore so the saved file holds only the measured values.
    /// </summary>
    [JsonIgnore]
    public double DauerSekunden => DauerUs / 1_000_000.0;

    /// <summary>Abgeleitet, wird nicht gespeichert.</summary>
    [JsonIgnore]
    public double MeterProSekunde => Tempo.MeterProSekunde(AbstandMm, DauerUs);

    /// <summary>
    /// 1 m/s is 3.6 km/h; for example 0.606 m/s gives 2.18 km/h.
    /// </summary>
    [JsonIgnore]
    public double KilometerProStunde => MeterProSekunde * 3.6;
}
