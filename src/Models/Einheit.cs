/*
 * Selects whether Tempo gives speeds in metres per second or km/h.
 */
namespace Tacho.Models;

public enum Einheit
{
    MeterProSekunde = 0,
    KilometerProStunde = 1,
}
