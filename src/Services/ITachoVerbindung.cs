using System;
using System.Threading.Tasks;
using Tacho.Models;

namespace Tacho.Services;

/// <summary>Die Verbindung zum Messgerät, echt oder als Demo.</summary>
public interface ITachoVerbindung
{
    event EventHandler ZustandGeaendert;
    event EventHandler<StatusPaket> StatusEmpfangen;
    event EventHandler<ErgebnisPaket> ErgebnisEmpfangen;
    /// <summary>
    /// Carries the distance between the beams in millimetres as read from the device.
    /// </summary>
    event EventHandler<ushort> AbstandGelesen;
    event EventHandler<Hinweis> HinweisAnzeigen;

    VerbindungsZustand Zustand { get; }
    string GeraeteName { get; }
    /// <summary>
    /// True for the demo link, which stands in for a real device.
    /// </summary>
    bool IstDemo { get; }

    Task SuchenAsync();
    Task VerbindenAsync();
    Task TrennenAsync();

    /// <summary>Schreibt den Abstand zwischen den Strahlen und liefert den gesetzten Wert.</summary>
    Task<ushort> AbstandSchreibenAsync(ushort mm);

    /// <summary>
    /// Sends one of the Befehl values to the device.
    /// </summary>
    Task BefehlSendenAsync(Befehl befehl);
}
