/*
 * Maps a connection state to the connect section's sentence, button label and whether a busy ring
 * or the text and button show. It also stores that state so a button press picks the matching
 * action: connect, open Bluetooth settings, or search. The constructor starts in Bereit; later
 * states arrive through Aktualisieren.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Tacho.Services;
using Windows.System;

namespace Tacho.ViewModels;

/// <summary>Anschließen-Abschnitt: Satz, Knopf, Ring.</summary>
public sealed partial class StartViewModel : ObservableObject
{
    private readonly HauptViewModel _haupt;
    /// <summary>
    /// Last state passed to Aktualisieren; KnopfGedrueckt branches on it.
    /// </summary>
    private VerbindungsZustand _zustand;

    [ObservableProperty] private bool _zeigtRing;
    [ObservableProperty] private bool _zeigtText;
    [ObservableProperty] private bool _knopfAktiv;
    [ObservableProperty] private string _satz = "";
    [ObservableProperty] private string _knopfText = "";

    public StartViewModel(HauptViewModel haupt)
    {
        _haupt = haupt;
        Aktualisieren(VerbindungsZustand.Bereit);
    }

    /// <summary>Setzt Satz, Knopfbeschriftung und den Umschalter Ring/Knopf zum Zustand.</summary>
    public void Aktualisieren(VerbindungsZustand zustand)
    {
        // For Verbunden the switch hands back the current values, so the previous sentence, label
        // and ring stay as they were.
        _zustand = zustand;

        (Satz, KnopfText, ZeigtRing) = zustand switch
        {
            VerbindungsZustand.Sucht        => ("Suche die Messstrecke …", "", true),
            VerbindungsZustand.Gefunden     => ("Messstrecke gefunden.", "Verbinden", false),
            VerbindungsZustand.Verbindet or
            VerbindungsZustand.Wiederverbinden => ("Verbinde …", "", true),
            VerbindungsZustand.BluetoothAus => ("Bluetooth ist ausgeschaltet.", "Bluetooth-Einstellungen öffnen", false),
            VerbindungsZustand.Getrennt     => ("Verbindung verloren.", "Erneut versuchen", false),
            VerbindungsZustand.Verbunden    => (Satz, KnopfText, ZeigtRing),
            // Bereit und alle übrigen: Einstiegstext.
            _ => ("Misst, wie schnell ein Spielzeugauto durch zwei Lichtschranken fährt.", "Suchen", false),
        };

        // Text and button are the inverse of the ring: Sucht sets the ring, hiding the text and
        // disabling the button.
        ZeigtText = !ZeigtRing;
        KnopfAktiv = !ZeigtRing;
    }

    /// <summary>Verbinden/Erneut versuchen bzw. Bluetooth-Einstellungen öffnen/Suchen.</summary>
    public async void KnopfGedrueckt()
    {
        switch (_zustand)
        {
            case VerbindungsZustand.Gefunden:
            case VerbindungsZustand.Getrennt:
                await _haupt.Verbindung.VerbindenAsync();
                break;
            case VerbindungsZustand.BluetoothAus:
                // The ms-settings URI opens the Windows Bluetooth settings page.
                await Launcher.LaunchUriAsync(new Uri("ms-settings:bluetooth"));
                break;
            // Bereit and every other state start a search.
            default:
                await _haupt.Verbindung.SuchenAsync();
                break;
        }
    }
}
