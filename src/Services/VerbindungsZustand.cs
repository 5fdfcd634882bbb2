/*
 * Eight connection states, 0 to 7, reported through ITachoVerbindung.Zustand.
 */
namespace Tacho.Services;

public enum VerbindungsZustand
{
    Bereit = 0,
    Sucht = 1,
    Gefunden = 2,
    Verbindet = 3,
    Verbunden = 4,
    Wiederverbinden = 5,
    BluetoothAus = 6,
    Getrennt = 7,
}
