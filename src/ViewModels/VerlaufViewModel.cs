/*
 * Turns the main model's stored rides into display texts for the mean, the spread and the count.
 * It recomputes them whenever the ride list or the settings change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Tacho.Models;
using Tacho.Services;

namespace Tacho.ViewModels;

/// <summary>Die gespeicherten Fahrten und ihre Kennzahlen.</summary>
public sealed partial class VerlaufViewModel : ObservableObject
{
    private readonly HauptViewModel _haupt;

    public VerlaufViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        // A change of unit only reformats the texts, and the call at the end fills them before the
        // first change.
        haupt.Fahrten.CollectionChanged += (_, _) => Aktualisieren();
        haupt.Einstellungen.Geaendert += (_, _) => Aktualisieren();
        Aktualisieren();
    }

    /// <summary>Die Fahrten des Hauptmodells.</summary>
    public ObservableCollection<FahrtEintrag> Fahrten => _haupt.Fahrten;

    [ObservableProperty] private string _mittelwert = "–";
    [ObservableProperty] private string _streuung = "–";
    [ObservableProperty] private string _anzahl = "0";
    [ObservableProperty] private bool _istLeer;
    [ObservableProperty] private bool _hatFahrten;

    public void Loeschen(FahrtEintrag eintrag) => _haupt.FahrtLoeschen(eintrag);

    public void AlleLoeschen() => _haupt.AlleLoeschen();

    /// <summary>
    /// Exports the measurement of each entry, in list order, with the shared culture.
    /// </summary>
    public string CsvInhalt() => CsvExport.Erzeugen(Fahrten.Select(f => f.Messung), HauptViewModel.Kultur);

    private void Aktualisieren()
    {
        var einheit = _haupt.Einstellungen.Einheit;
        var kultur = HauptViewModel.Kultur;
        // The values stay in metres per second; the unit is used only when formatting.
        var werte = Fahrten.Select(f => f.Messung.MeterProSekunde).ToList();
        // When Statistik gives no value, a dash is shown instead.
        Mittelwert = Statistik.Mittelwert(werte) is { } m ? Tempo.MitEinheit(m, einheit, kultur) : "–";
        Streuung = Statistik.Streuung(werte) is { } s ? Tempo.MitEinheit(s, einheit, kultur) : "–";
        Anzahl = werte.Count.ToString(kultur);
        // IstLeer and HatFahrten are always opposite.
        IstLeer = werte.Count == 0;
        HatFahrten = !IstLeer;
    }
}
