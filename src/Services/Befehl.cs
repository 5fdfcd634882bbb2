namespace Tacho.Services;

/// <summary>Befehle, die die App an das Gerät schicken kann.</summary>
public enum Befehl : byte
{
    /// <summary>
    /// The byte values go to the device as they are, so they must not be renumbered.
    /// </summary>
    Verwerfen = 1,
    ZaehlerZuruecksetzen = 2,
    SensorenNeuErkennen = 3,
    Testlauf = 4,
    Starten = 5,
}
