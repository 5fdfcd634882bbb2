using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

using Tacho.Models;
using Tacho.Services;

namespace Tacho.ViewModels;

/// <summary>
/// Die Mitte: was alle Seiten gemeinsam zeigen und können müssen.
/// 
/// Die Verbindung zur Messstrecke lebt hier, nicht auf einer Seite, denn Start, Messen, Verlauf und Strecke brauchen alle dasselbe Bild davon.
/// </summary>
public sealed partial class HauptViewModel : ObservableObject
{
    /// <summary>
    /// Der Hinweis, der gerade sichtbar ist.
    /// </summary>
    private Hinweis? _offenerHinweis;

    [ObservableProperty]
    private bool _istVerbunden;

    [ObservableProperty]
    private bool _hinweisOffen;

    [ObservableProperty]
    private string _hinweisTitel = "";

    [ObservableProperty]
    private string _hinweisText = "";

    [ObservableProperty]
    private InfoBarSeverity _hinweisSchwere;

    [ObservableProperty]
    private bool _hinweisSchliessbar = true;

    /// <summary>
    /// Von der Verbindung, sobald ein Statuspaket kommt; unverändert weitergereicht.
    /// </summary>
    public event EventHandler<StatusPaket>? StatusEmpfangen;

    private readonly VerlaufSpeicher _speicher = new();

    public ObservableCollection<FahrtEintrag> Fahrten { get; } = [];

    /// <summary>
    /// Private so that the only way in is ErstellenAsync, which has to await the device check
    /// before a connection can be chosen.
    /// </summary>
    private HauptViewModel(ITachoVerbindung verbindung, Einstellungen einstellungen, IEnumerable<Messung> verlauf)
    {
        Verbindung = verbindung;
        Einstellungen = einstellungen;

        // Highest number first, so the newest run is on top, the same place FahrtHinzufuegen
        // inserts new ones.
        foreach (var messung in verlauf.OrderByDescending(m => m.Nummer))
        {
            Fahrten.Add(new FahrtEintrag(messung, einstellungen.Einheit));
        }

        // The pages are built after the history is loaded and before any event is wired, so a
        // state change can never reach a page that does not exist yet.
        Start = new(this);
        Messen = new(this);
        Verlauf = new(this);
        Strecke = new(this);
        EinstellungenSeite = new(this);

        verbindung.ZustandGeaendert += (_, _) => ZustandGeaendert();
        verbindung.StatusEmpfangen += (_, p) => StatusEmpfangen?.Invoke(this, p);
        verbindung.ErgebnisEmpfangen += (_, p) => FahrtHinzufuegen(p);
        verbindung.HinweisAnzeigen += (_, h) => Zeige(h);
        einstellungen.Geaendert += (_, _) =>
        {
            foreach (var fahrt in Fahrten)
            {
                fahrt.Aktualisieren(einstellungen.Einheit);
            }
        };
    }

    /// <summary>
    /// <c>TACHO_DEMO</c>: <c>1</c> erzwingt die Demo, <c>0</c> die echte Verbindung; sonst entscheidet, ob die Messstrecke verfügbar ist. <c>TACHO_BEISPIEL=1</c> setzt an Stelle des gespeicherten Verlaufs die Beispielliste ein.
    /// </summary>
    public static async Task<HauptViewModel> ErstellenAsync(DispatcherQueue? ui)
    {
        // Any other value, including an unset variable, falls through to the availability check.
        var demo = Environment.GetEnvironmentVariable("TACHO_DEMO") switch
        {
            "1" => true,
            "0" => false,
            _ => !await TachoVerbindung.IstVerfuegbarAsync()
        };
        ITachoVerbindung tacho = demo ? new DemoVerbindung(ui) : new TachoVerbindung(ui);
        var speicher = new VerlaufSpeicher();

        // The sample list only replaces what is loaded; a later save still writes to the same
        // store and overwrites the saved history.
        var verlauf = Environment.GetEnvironmentVariable("TACHO_BEISPIEL") == "1"
            ? VerlaufSpeicher.Beispiele()
            : speicher.Laden();

        return new HauptViewModel(tacho, new Einstellungen(), verlauf);
    }

    public ITachoVerbindung Verbindung { get; }

    public Einstellungen Einstellungen { get; }

    public StartViewModel Start { get; }

    public MessenViewModel Messen { get; }
    public VerlaufViewModel Verlauf { get; }
    public StreckeViewModel Strecke { get; }
    public EinstellungenViewModel EinstellungenSeite { get; }

    public static CultureInfo Kultur => CultureInfo.CurrentCulture;

    public void Zeige(Hinweis hinweis)
    {
        // A new notice simply replaces the open one; there is no queue.
        _offenerHinweis = hinweis;
        HinweisTitel = hinweis.Titel;
        HinweisText = hinweis.Text;

        HinweisSchwere = hinweis.Art switch
        {
            HinweisArt.Warnung => InfoBarSeverity.Warning,
            HinweisArt.Fehler => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational
        };
        // Reset on every notice so a new one is closable even right after a non-closable
        // connection warning.
        HinweisSchliessbar = true;
        HinweisOffen = true;
    }

    public void HinweisSchliessen()
    {
        _offenerHinweis = null;
        HinweisOffen = false;
    }

    /// <summary>
    /// Führt einen Auftrag an die Messstrecke aus und zeigt einen Fehler als Hinweis.
    /// </summary>
    /// <remarks><paramref name="fehlerTitel"/> wird zum Titel des Hinweises.</remarks>
    public async Task AusfuehrenAsync(Func<Task> aktion, string fehlerTitel)
    {
        try
        {
            await aktion();
        }
        catch (TachoFehler e)
        {
            Zeige(new Hinweis(fehlerTitel, e.Message, HinweisArt.Fehler));
        }
        catch (Exception)
        {
            Zeige(new Hinweis(fehlerTitel, "Die Messstrecke hat nicht geantwortet.", HinweisArt.Fehler));
        }
    }

    public void FahrtLoeschen(FahrtEintrag eintrag)
    {
        Fahrten.Remove(eintrag);
        // The save is started without waiting; a failed write arrives later as a notice, not here.
        _ = SpeichernAsync();
    }

    public void AlleLoeschen()
    {
        Fahrten.Clear();
        _ = SpeichernAsync();
    }

    /// <summary>
    /// Ein Ergebnis ohne Dauer ist keine Fahrt. Die neue Fahrt bekommt die nächste Nummer und steht oben.
    /// </summary>
    private void FahrtHinzufuegen(ErgebnisPaket p)
    {
        if (p.DtUs == 0)
        {
            return;
        }

        var messung = new Messung
        {
            Nummer = Fahrten.Count == 0 ? 1 : Fahrten.Max(f => f.Messung.Nummer) + 1,
            Zeitpunkt = DateTimeOffset.Now,
            DauerUs = p.DtUs,
            AbstandMm = p.AbstandMm,
            Richtung = p.Richtung
        };
        Fahrten.Insert(0, new FahrtEintrag(messung, Einstellungen.Einheit));
        _ = SpeichernAsync();
    }

    private async Task SpeichernAsync()
    {
        try
        {
            // A copy of the list is written so that changes to Fahrten during the save cannot
            // affect it.
            await _speicher.SpeichernAsync(Fahrten.Select(f => f.Messung).ToList());
        }
        catch (IOException e)
        {
            Zeige(new Hinweis("Verlauf nicht gespeichert", e.Message, HinweisArt.Fehler));
        }
    }

    private void ZustandGeaendert()
    {
        var zustand = Verbindung.Zustand;
        Start.Aktualisieren(zustand);

        IstVerbunden = zustand is VerbindungsZustand.Verbunden or VerbindungsZustand.Wiederverbinden;

        // The warning cannot be closed while reconnecting; it is matched by its title, so another
        // notice shown meanwhile is left open when the connection returns.
        if (zustand == VerbindungsZustand.Wiederverbinden)
        {
            Zeige(new Hinweis("Verbindung verloren", "Verbinde neu …", HinweisArt.Warnung));
            HinweisSchliessbar = false;
        }
        else if (_offenerHinweis?.Titel == "Verbindung verloren")
        {
            HinweisSchliessen();
        }

        // Ein neuer Verbindungsversuch räumt jeden noch offenen Hinweis ab.
        if ((zustand is VerbindungsZustand.Sucht or VerbindungsZustand.Verbindet) && _offenerHinweis is not null)
        {
            HinweisSchliessen();
        }

        Strecke.VerbindungGeaendert();
    }
}
