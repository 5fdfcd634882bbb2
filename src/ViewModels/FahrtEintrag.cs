using CommunityToolkit.Mvvm.ComponentModel;

using Tacho.Models;

namespace Tacho.ViewModels;

/// <summary>
/// Eine erfasste Fahrt, wie sie in Verlauf und Strecke angezeigt wird.
/// </summary>
public sealed partial class FahrtEintrag : ObservableObject
{
    [ObservableProperty]
    private string _tempo = "";

    /// <summary>
    /// The unit is passed in because the entry only holds the measurement; the hub calls
    /// Aktualisieren again for every entry when the settings change.
    /// </summary>
    public FahrtEintrag(Messung messung, Einheit einheit)
    {
        Messung = messung;
        Aktualisieren(einheit);
    }

    public Messung Messung { get; }

    /// <summary>
    /// Die Nummer erscheint als Überschrift, das Datum nicht.
    /// </summary>
    public string Titel => $"Fahrt {Messung.Nummer}";

    public string Detail => Tacho.Models.Tempo.Detail(Messung.DauerUs, Messung.AbstandMm, HauptViewModel.Kultur);

    public override string ToString() => Titel + ", " + Tempo;

    /// <summary>
    /// Only Tempo is observable, so a unit change updates the list without rebuilding it; Titel and
    /// Detail stay fixed for the life of the entry.
    /// </summary>
    public void Aktualisieren(Einheit einheit) => Tempo = Tacho.Models.Tempo.MitEinheit(Messung.MeterProSekunde, einheit, HauptViewModel.Kultur);
}
