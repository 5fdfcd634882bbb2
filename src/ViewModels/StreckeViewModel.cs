using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Tacho.Models;
using Tacho.Services;

namespace Tacho.ViewModels;

/// <summary>Die Messstrecke: Lichtschranken, Abstand und Läufe des verbundenen Geräts.</summary>
public sealed partial class StreckeViewModel : ObservableObject
{
    /// <summary>Kleinster Abstand in Millimetern.</summary>
    public const ushort AbstandMin = 20;
    /// <summary>Größter Abstand in Millimetern.</summary>
    public const ushort AbstandMax = 5000;

    private readonly HauptViewModel _haupt;
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private ushort _geraeteAbstand;
    private double _abstand = double.NaN;

    /// <summary>Ist das Gerät verbunden und bekommt es Befehle?</summary>
    [ObservableProperty] private bool _istBereit;

    public StreckeViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // The handlers stay subscribed for the lifetime of HauptViewModel and its connection; this
        // view model is never unsubscribed.
        haupt.StatusEmpfangen += (_, p) => Status(p);
        haupt.Verbindung.AbstandGelesen += (_, mm) => AbstandUebernehmen(mm);
    }

    public double Abstand
    {
        get => _abstand;
        set
        {
            // Eine leere Feld-Eingabe meldet NaN. Sie sagt nichts über den Abstand –
            // sie muss den gespeicherten Wert zurückstellen, sonst bleibt das Feld
            // leer, ohne dass etwas passiert ist.
            if (double.IsNaN(value))
            {
                SpaeterMelden();
                return;
            }

            // Rounds, then clamps to 20..5000 mm before the cast, so the ushort cast cannot wrap;
            // e.g. 12.4 becomes 20 and 7000 becomes 5000.
            var mm = (ushort)Math.Clamp(Math.Round(value), AbstandMin, AbstandMax);
            _abstand = mm;
            // If rounding or clamping changed the entry, the field still shows what was typed, so
            // the stored value is announced again on the next pass.
            if (mm != value) SpaeterMelden();
            // Only a value that differs from the device's last reported distance is written, so
            // echoing a device value back does not start another write.
            if (mm != _geraeteAbstand) AbstandSchreibenAsync(mm);
        }
    }

    // Das Feld gleicht seinen Text nur ab, wenn sich sein Wert ändert. Bleibt der
    // Wert derselbe, reicht es nicht, `_abstand` zurückzusetzen; erst die Meldung
    // im nächsten Durchlauf stellt den Text wieder her.
    private void SpaeterMelden() => _ui.TryEnqueue(DispatcherQueuePriority.Low,
                                                   () => OnPropertyChanged(nameof(Abstand)));

    [ObservableProperty] private SchrankenZustand _schranke1 = new(true);
    [ObservableProperty] private SchrankenZustand _schranke2 = new(true);
    [ObservableProperty] private string _geraeteName = "";
    [ObservableProperty] private string _laeufe = "–";

    /// <summary>Lässt das Gerät seine Sensoren neu erkennen.</summary>
    public async void SensorenNeuErkennen() =>
        await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.SensorenNeuErkennen),
                                     "Sensoren nicht neu erkannt");

    public async void ZaehlerZuruecksetzen() =>
        await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.BefehlSendenAsync(Befehl.ZaehlerZuruecksetzen),
                                     "Zähler nicht zurückgesetzt");

    public async void Trennen() => await _haupt.Verbindung.TrennenAsync();

    public void VerbindungGeaendert()
    {
        // Only the Verbunden state counts as ready; Sucht, Gefunden and Verbindet all leave
        // commands disabled.
        IstBereit = _haupt.Verbindung.Zustand == VerbindungsZustand.Verbunden;
        GeraeteName = _haupt.Verbindung.GeraeteName ?? "";
    }

    /// <summary>Schreibt den Abstand ins Gerät.</summary>
    private async Task AbstandSchreibenAsync(ushort mm) =>
        await _haupt.AusfuehrenAsync(() => _haupt.Verbindung.AbstandSchreibenAsync(mm), "Abstand nicht gespeichert");

    private void Status(StatusPaket p)
    {
        // The packet reports an interrupted beam, while SchrankenZustand takes the opposite: true
        // means the beam is clear.
        Schranke1 = new SchrankenZustand(!p.Strahl1Unterbrochen);
        Schranke2 = new SchrankenZustand(!p.Strahl2Unterbrochen);
        Laeufe = p.Laeufe.ToString(HauptViewModel.Kultur);

        // Der Abstand steht im Gerät, nicht in dieser Ansicht.
        if (p.AbstandMm != _geraeteAbstand) AbstandUebernehmen(p.AbstandMm);
    }

    /// <summary>
    /// Updates both the device copy and the shown value, so a later equal entry sends no write, and
    /// tells the field to refresh.
    /// </summary>
    private void AbstandUebernehmen(ushort mm)
    {
        _geraeteAbstand = mm;
        _abstand = mm;
        OnPropertyChanged(nameof(Abstand));
    }
}
