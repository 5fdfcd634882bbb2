/*
 * Simulates a light-barrier speed device behind ITachoVerbindung, so the app can be shown without
 * hardware. Searching and connecting only wait and step through the connection states. Once
 * connected, a one-second UI timer and every command push status packets. "Starten" waits a random
 * time and then runs a test run, which reports the elapsed time about every 100 ms and ends with a
 * result packet. All state lives in shared fields that the timer, the commands and the running
 * tasks read and change.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Tacho.Models;
using Tacho.ViewModels;

namespace Tacho.Services;

/// <summary>
/// Simuliert einen Lichtschranken-Tacho, damit die App ohne Gerät vorgeführt
/// werden kann.
/// </summary>
public sealed class DemoVerbindung : ITachoVerbindung
{
    /// <summary>
    /// Created on the UI dispatcher queue; Verbinden starts it, Trennen stops it, and each tick
    /// sends one status packet.
    /// </summary>
    private readonly DispatcherQueueTimer _herzschlag;
    private readonly Random _zufall = new();
    /// <summary>
    /// Starts at 250 mm and changes only through AbstandSchreibenAsync, and only for values within
    /// StreckeViewModel's range.
    /// </summary>
    private ushort _abstandMm = 250;
    private ushort _laeufe;
    /// <summary>
    /// _laeufe is cleared by ZaehlerZuruecksetzen, but _laufNr is never cleared and keeps numbering
    /// the result packets.
    /// </summary>
    private uint _laufNr;
    private bool _strahl1, _strahl2, _fahrtLaeuft;
    /// <summary>
    /// True between "Starten" and the start of the run, and sent as the armed flag in every status
    /// packet.
    /// </summary>
    private bool _gestartet;
    private uint _laufzeitUs;
    /// <summary>
    /// _fahrt cancels a running test run and _warten cancels the wait before it; each run replaces
    /// them, and Trennen and Verwerfen cancel both.
    /// </summary>
    private CancellationTokenSource? _fahrt;
    private CancellationTokenSource? _warten;

    public DemoVerbindung(DispatcherQueue ui)
    {
        _herzschlag = ui.CreateTimer();
        _herzschlag.Interval = TimeSpan.FromSeconds(1);
        _herzschlag.Tick += (_, _) => SendeStatus();
    }

    public event EventHandler? ZustandGeaendert;
    public event EventHandler<StatusPaket>? StatusEmpfangen;
    public event EventHandler<ErgebnisPaket>? ErgebnisEmpfangen;
    public event EventHandler<ushort>? AbstandGelesen;
    /// <summary>
    /// The accessors drop every subscriber, so the demo never shows a hint.
    /// </summary>
    public event EventHandler<Hinweis>? HinweisAnzeigen { add { } remove { } }

    public VerbindungsZustand Zustand { get; private set; }
    public string? GeraeteName { get; private set; }
    public bool IstDemo => true;

    public async Task SuchenAsync()
    {
        Setze(VerbindungsZustand.Sucht);
        await Task.Delay(1400);
        Setze(VerbindungsZustand.Gefunden);
    }

    public async Task VerbindenAsync()
    {
        Setze(VerbindungsZustand.Verbindet);
        await Task.Delay(900);
        // Der Nutzer kann inzwischen getrennt haben.
        if (Zustand != VerbindungsZustand.Verbindet) return;
        GeraeteName = "Lichtschranken-Tacho (Demo)";
        Setze(VerbindungsZustand.Verbunden);
        // The distance and first status go out after Setze, because SendeStatus sends nothing
        // unless the state is Verbunden.
        AbstandGelesen?.Invoke(this, _abstandMm);
        SendeStatus();
        _herzschlag.Start();
    }

    public Task TrennenAsync()
    {
        _herzschlag.Stop();
        _fahrt?.Cancel();
        _warten?.Cancel();
        _gestartet = false;
        Setze(VerbindungsZustand.Bereit);
        return Task.CompletedTask;
    }

    public async Task<ushort> AbstandSchreibenAsync(ushort mm)
    {
        await Task.Delay(60);
        // A value outside 20–5000, say 10, is ignored; the event and the return value then carry
        // the old distance.
        if (mm is >= StreckeViewModel.AbstandMin and <= StreckeViewModel.AbstandMax) _abstandMm = mm;
        AbstandGelesen?.Invoke(this, _abstandMm);
        SendeStatus();
        return _abstandMm;
    }

    public async Task BefehlSendenAsync(Befehl befehl)
    {
        await Task.Delay(30);
        switch (befehl)
        {
            case Befehl.Verwerfen:
                _fahrt?.Cancel();
                _warten?.Cancel();
                // A cancelled run resets itself in its catch block, so this sends a status only
                // when the device was armed.
                if (_gestartet) { _gestartet = false; SendeStatus(); }
                break;
            case Befehl.ZaehlerZuruecksetzen:
                _laeufe = 0;
                SendeStatus();
                break;
            case Befehl.SensorenNeuErkennen:
                await Task.Delay(300);
                SendeStatus();
                break;
            case Befehl.Testlauf:
                // Runs at once and is not awaited, so the command returns before the run ends.
                _ = TestlaufAsync();
                break;
            case Befehl.Starten:
                _ = StartenAsync();   // fire and forget: wartet einige Sekunden
                break;
        }
    }

    private async Task StartenAsync()
    {
        // A second "Starten" while armed or during a run is ignored.
        if (_fahrtLaeuft || _gestartet) return;
        _gestartet = true;
        SendeStatus();

        _warten = new CancellationTokenSource();
        // Waits 2000 to 4000 ms, since the upper bound of Next is exclusive; on cancel it returns,
        // and the canceller has already cleared _gestartet.
        try { await Task.Delay(_zufall.Next(2000, 4001), _warten.Token); }
        catch (OperationCanceledException) { return; }

        await TestlaufAsync();
    }

    private async Task TestlaufAsync()
    {
        if (_fahrtLaeuft) return;

        // The duration is 150,000 to 800,000 µs, which is 0.15 to 0.8 s.
        var dauerUs = (uint)_zufall.Next(150_000, 800_001);
        _fahrt = new CancellationTokenSource();
        var abbruch = _fahrt.Token;
        var uhr = Stopwatch.StartNew();

        _gestartet = false;
        _fahrtLaeuft = true;
        _strahl1 = true;
        _laufzeitUs = 0;
        SendeStatus();

        try
        {
            // Waits in steps of at most 100 ms; for 250,000 µs the steps are 100, 100 and about 50
            // ms, and the time shown is capped at dauerUs.
            while (uhr.Elapsed.TotalMilliseconds < dauerUs / 1000.0)
            {
                var rest = dauerUs / 1000.0 - uhr.Elapsed.TotalMilliseconds;
                if (rest <= 0) break;
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(100, rest)), abbruch);
                _laufzeitUs = (uint)Math.Min(dauerUs, uhr.Elapsed.TotalMicroseconds);
                // Beam 1 is reported as interrupted only during the first 60 ms.
                _strahl1 = uhr.ElapsedMilliseconds < 60;
                SendeStatus();
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run resets the beam and timer and returns with no result and no count.
            _fahrtLaeuft = false; _strahl1 = false; _laufzeitUs = 0; SendeStatus();
            return;
        }

        _fahrtLaeuft = false;
        _laufzeitUs = 0;
        _strahl1 = false;
        _strahl2 = true;                     // das Fahrzeug erreicht die zweite Schranke
        // Only a run that finishes increases both counters.
        _laeufe++;
        _laufNr++;
        var paket = new ErgebnisPaket(_laufNr, dauerUs, _abstandMm, 0);
        ErgebnisEmpfangen?.Invoke(this, ErgebnisPaket.Auspacken(paket.Packen()));
        SendeStatus();

        // Beam 2 stays interrupted for 80 ms and is then cleared.
        await Task.Delay(80);
        _strahl2 = false;
        SendeStatus();
    }

    private void SendeStatus()
    {
        // After Trennen, late ticks or commands send nothing.
        if (Zustand != VerbindungsZustand.Verbunden) return;
        var p = new StatusPaket(_strahl1, _strahl2, _fahrtLaeuft, 0, _laufzeitUs, _abstandMm, _laeufe, _gestartet);
        // Das Paket wird gepackt und wieder ausgepackt, wie es vom echten Gerät käme.
        StatusEmpfangen?.Invoke(this, StatusPaket.Auspacken(p.Packen()));
    }

    private void Setze(VerbindungsZustand zustand)
    {
        // The event fires only on a real change.
        if (Zustand == zustand) return;
        Zustand = zustand;
        ZustandGeaendert?.Invoke(this, EventArgs.Empty);
    }
}
