using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Tacho.Models;
using Tacho.Services;

namespace Tacho.ViewModels;

/// <summary>Die Anzeige für eine Fahrt: Uhr mit Schranken, die laufende Fahrt und die Ergebnisse.</summary>
public sealed partial class MessenViewModel : ObservableObject
{
    private readonly HauptViewModel _haupt;
    private readonly DispatcherQueueTimer _uhr;

    // Letzte Zeit vom Messgerät und der Zeitpunkt, als sie angekommen ist.
    private uint _laufzeitUs;
    private long _empfangen;

    [ObservableProperty] private bool _zeigtZahl;
    [ObservableProperty] private bool _zeigtDetail;
    [ObservableProperty] private bool _zeigtHinweis;

    // "Los"-Knopf nur, solange nichts läuft und auch nichts angemeldet ist — sonst
    // stünde er da, obwohl ohnehin gar keine Messung ansteht.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZeigtStarten))]
    private bool _istFahrt;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ZeigtStarten))]
    private bool _istGestartet;

    public bool ZeigtStarten => !IstFahrt && !IstGestartet;

    [ObservableProperty] private string _grosseZahl = "";
    [ObservableProperty] private string _unterzeile = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _hinweis = "";

    [ObservableProperty] private SchrankenZustand _schranke1 = new(Frei: true);
    [ObservableProperty] private SchrankenZustand _schranke2 = new(Frei: true);

    public MessenViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;

        // Während einer Fahrt läuft die Uhr mit, zwischen den Status-Paketen sind sie nur etwa 40 ms auseinander.
        _uhr = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // 33 ms gives about 30 redraws per second, a bit faster than the status packets arrive, so
        // the clock visibly advances between them.
        _uhr.Interval = TimeSpan.FromMilliseconds(33);
        _uhr.Tick += (_, _) => Anzeigen();

        haupt.StatusEmpfangen += (_, p) => Status(p);

        // Nur die Uhr vorn anpassen; ob gerade noch gefahren wird, weiß das Status-Paket.
        haupt.Fahrten.CollectionChanged += (_, _) => Anzeigen();
        haupt.Einstellungen.Geaendert += (_, _) => Anzeigen();

        // Beim Trennen läuft keine Messung mehr; die letzte Anzeige stünde sonst als „unterwegs" da.
        haupt.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HauptViewModel.IstVerbunden) && !haupt.IstVerbunden)
            {
                // IstGestartet is cleared here too, so the start button reappears after a
                // disconnect; the redraw also drops the prompt to drive when no run was under way.
                IstGestartet = false;
                FahrtBeenden();
                Anzeigen();
            }
        };

        Anzeigen();
    }

    /// <summary>„Los": startet die Messung im Gerät.</summary>
    public async void Starten()
        => await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.Starten), "Nicht gestartet");

    /// <summary>Beendet die eigene Fahrt oder nimmt die angemeldete Messung wieder weg.
    /// Auf das Messgerät ergeht derselbe Befehl wie beim Verwerfen.</summary>
    public async void Abbrechen()
        => await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.Verwerfen), "Nicht abgebrochen");

    /// <summary>Löst am Messgerät einen Testlauf aus.</summary>
    public async void Testlauf()
        => await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.Testlauf), "Testlauf nicht gestartet");

    /// <summary>Wirft das letzte Ergebnis wieder raus.</summary>
    public async void Verwerfen()
        => await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.Verwerfen), "Fahrt nicht verworfen");

    // ------------------------------------------------------------ Anzeige

    private void Status(StatusPaket p)
    {
        Schranke1 = new SchrankenZustand(Frei: !p.Strahl1Unterbrochen);
        Schranke2 = new SchrankenZustand(Frei: !p.Strahl2Unterbrochen);
        // IstGestartet must be set before Anzeigen, because the hint text and its visibility
        // depend on it.
        IstGestartet = p.Gestartet;

        if (p.FahrtLaeuft)
        {
            _laufzeitUs = p.LaufzeitUs;
            _empfangen = Stopwatch.GetTimestamp();

            // The timer is started only on the transition into a run. Later packets of the same
            // run only refresh the time and timestamp.
            if (!IstFahrt)
            {
                IstFahrt = true;
                _uhr.Start();
            }
        }
        else
        {
            FahrtBeenden();
        }

        Anzeigen();
    }

    private void FahrtBeenden()
    {
        // This is called on every status packet without a running run and on disconnect. The guard
        // keeps those calls from stopping the timer and redrawing again.
        if (!IstFahrt)
        {
            return;
        }

        IstFahrt = false;
        _uhr.Stop();
        Anzeigen();
    }

    /// <summary>Baut die große Zahl, die Unterzeile und die Nebenzeile anhand des gerade Gesehenen.</summary>
    private void Anzeigen()
    {
        var kultur = HauptViewModel.Kultur;

        if (IstFahrt)
        {
            // Zwischen zwei Status-Paketen läuft die Uhr im Gerät nicht weiter; die kurze Pause
            // schließt hier ein kleines Stück aus der eigenen Stoppuhr an, höchstens 0,15 s —
            // bleiben die Pakete länger aus, bleibt die Uhr dort stehen.
            var mitgegangen = Math.Min(Stopwatch.GetElapsedTime(_empfangen).TotalSeconds, 0.15);

            // Example: 2_345_600 µs with 0.05 s since the packet shows "2.3956". The clamp means
            // the display gets ahead of the device by at most 0.15 s.
            GrosseZahl = (_laufzeitUs / 1_000_000.0 + mitgegangen).ToString("F4", kultur);
            Unterzeile = "Sekunden · unterwegs";
            ZeigtZahl = true;
            ZeigtDetail = false;
            ZeigtHinweis = false;
            return;
        }

        // The first entry of Fahrten is treated as the newest run. With an empty list, nothing but
        // the hint is shown.
        var neueste = _haupt.Fahrten.FirstOrDefault()?.Messung;

        Hinweis = IstGestartet
            ? "Los – fahr durch beide Lichtschranken."
            : "Drück auf Starten, dann kannst du fahren.";
        // The hint also shows when no result exists yet, even if nothing is started.
        ZeigtHinweis = IstGestartet || neueste is null;

        if (neueste is null)
        {
            ZeigtZahl = false;
            ZeigtDetail = false;
            return;
        }

        var einheit = _haupt.Einstellungen.Einheit;

        GrosseZahl = Tempo.Zahl(neueste.MeterProSekunde, einheit, kultur);
        Unterzeile = Tempo.Kuerzel(einheit);
        Detail = Tempo.Detail(neueste.DauerUs, neueste.AbstandMm, kultur);
        ZeigtZahl = true;
        ZeigtDetail = true;
    }
}

/// <param name="Frei">Kein Strahl unterbrochen – alles frei.</param>
public sealed record SchrankenZustand(bool Frei)
{
    public bool Unterbrochen => !Frei;
    public string Text => Frei ? "frei" : "unterbrochen";
}
