/*
 * Maps the unit and design settings, stored as enums on the shared HauptViewModel settings, to and
 * from list indices for the selection boxes, ignoring negative indices. It also supplies version
 * text and whether the connection is a demo.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using Tacho.Models;
using Tacho.Services;

namespace Tacho.ViewModels;

/// <summary>
/// Die Einstellungen-Seite: Einheit und Design als Listenindex für die Auswahlfelder.
/// </summary>
public sealed class EinstellungenViewModel : ObservableObject
{
    private readonly HauptViewModel _haupt;

    public EinstellungenViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
    }

    public int EinheitIndex
    {
        // The index is the enum's numeric value, so list entries must follow the enum's
        // declaration order.
        get => (int)_haupt.Einstellungen.Einheit;
        set
        {
            // Ein geleertes Auswahlfeld meldet -1, das ist keine Einheit.
            if (value < 0)
            {
                return;
            }

            _haupt.Einstellungen.Einheit = (Einheit)value;
            OnPropertyChanged();
        }
    }

    public int DesignIndex
    {
        get => (int)_haupt.Einstellungen.Design;
        set
        {
            // As with the unit, -1 from a cleared selection box is ignored.
            if (value < 0)
            {
                return;
            }

            _haupt.Einstellungen.Design = (Design)value;
            OnPropertyChanged();
        }
    }

    public string Version => "Version " + Speicherort.Version;

    public bool IstDemo => _haupt.Verbindung.IstDemo;
}
