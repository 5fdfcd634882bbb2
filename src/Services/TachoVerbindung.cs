/*
 * Finds and talks to the measuring device over Bluetooth LE GATT. SuchenAsync scans advertisements
 * and only remembers the address it finds. VerbindenAsync then builds the device, session, service
 * and four characteristics, subscribes to notifications and raises status and result events.
 * Zustand changes only through Setze. Callbacks arrive on arbitrary threads and are moved to the
 * UI dispatcher through AufUi. A dropped link starts a time-limited reconnect loop unless the user
 * disconnected, and Aufraeumen unhooks and disposes everything before any rebuild.
 */
using Microsoft.UI.Dispatching;
using Tacho.Models;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using Windows.Foundation;

namespace Tacho.Services;

/// <summary>
/// Spricht mit der Messstrecke über BLE-GATT.
/// </summary>
/// <param name="ui">Führt Ereignisse im Thread der Oberfläche aus.</param>
public sealed class TachoVerbindung(DispatcherQueue ui) : ITachoVerbindung
{
    /// <summary>Name der Messstrecke.</summary>
    public const string Name = "Lichtschranken-Tacho";

    // Dienst und Merkmale, mit denen die Firmware sich ankündigt.
    public static readonly Guid DienstUuid  = new("a7c6227d-d856-444c-86c4-482eacfc4324");
    /// <summary>
    /// Status and Ergebnis are subscribed for notifications, Abstand is read and written as a
    /// little-endian 16-bit value, and Befehl receives one byte per command.
    /// </summary>
    public static readonly Guid StatusUuid  = new("245b9477-f583-45f7-b159-5be30163b6ea");
    public static readonly Guid ErgebnisUuid= new("d427e122-476c-412e-b9ee-7d28a223136a");
    public static readonly Guid AbstandUuid = new("dbe3de5c-1378-4c72-8778-29d0cf9c80d7");
    public static readonly Guid BefehlUuid  = new("f016088d-1e0d-455c-b8a7-4f429ecc2fc4");

    /// <summary>
    /// After this long without a matching advertisement the scan ends and reports that nothing was
    /// found.
    /// </summary>
    private static readonly TimeSpan SuchDauer = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Deadline for the whole reconnect loop, measured from the moment the link dropped.
    /// </summary>
    private static readonly TimeSpan WiederverbindenDauer = TimeSpan.FromSeconds(30);

    private readonly DispatcherQueue _ui = ui;
    private Radio? _radio;

    // Nach „Suchen" nur merken – das Gerät wird erst beim Verbinden gebaut.
    private ulong? _adresse;
    /// <summary>
    /// Kept next to _adresse because FromBluetoothAddressAsync needs both values to rebuild the
    /// device.
    /// </summary>
    private BluetoothAddressType _adressTyp;

    /// <summary>
    /// These are set by AufbauenAsync and reset to null by Aufraeumen, so a null characteristic
    /// means "not connected".
    /// </summary>
    private BluetoothLEDevice? _geraet;
    private GattSession? _sitzung;
    private GattDeviceService? _dienst;
    private GattCharacteristic? _status, _ergebnis, _abstand, _befehl;

    /// <summary>Ist der Nutzer getrennt? Dann kommt „Verbindung weg" von uns selbst.</summary>
    private bool _nutzerGetrennt;

    public event EventHandler? ZustandGeaendert;
    public event EventHandler<StatusPaket>? StatusEmpfangen;
    public event EventHandler<ErgebnisPaket>? ErgebnisEmpfangen;
    public event EventHandler<ushort>? AbstandGelesen;
    public event EventHandler<Hinweis>? HinweisAnzeigen;

    public VerbindungsZustand Zustand { get; private set; }
    public string? GeraeteName       { get; private set; }
    public bool IstDemo              => false;

    /// <summary>Gibt es einen Bluetooth-Adapter mit Low Energy?</summary>
    public static async Task<bool> IstVerfuegbarAsync()
    {
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter is null || !adapter.IsLowEnergySupported) return false;

            return true;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------ suchen


    public async Task SuchenAsync()
    {
        if (Zustand is VerbindungsZustand.Sucht or VerbindungsZustand.Verbindet) return;

        if (!await FunkIstAnAsync()) { Setze(VerbindungsZustand.BluetoothAus); return; }

        Setze(VerbindungsZustand.Sucht);

        // RunContinuationsAsynchronously keeps TrySetResult in the watcher callbacks from running
        // the awaiting code inline on the watcher's thread.
        var gefunden = new TaskCompletionSource<(ulong, BluetoothAddressType)?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var watcher = new BluetoothLEAdvertisementWatcher
        {
            // Active liefert den Gerätenamen mit; Passive nur die Adresse.
            ScanningMode = BluetoothLEScanningMode.Active
        };
        watcher.Received += (_, e) =>
        {
            // A device matches by the service UUID or by its advertised name. Only the first match
            // counts, because later TrySetResult calls are ignored.
            if (e.Advertisement.ServiceUuids.Contains(DienstUuid)
                || e.Advertisement.LocalName == Name)
                gefunden.TrySetResult((e.BluetoothAddress, e.BluetoothAddressType));
        };
        watcher.Stopped += (_, e) =>
        {
            // Stopped also fires after our own Stop(). By then the task is usually already
            // completed, so this TrySetResult(null) does nothing.
            if (e.Error is BluetoothError.RadioNotAvailable or BluetoothError.DisabledByUser)
                gefunden.TrySetException(new TachoFehler("Bluetooth ist ausgeschaltet."));
            else
                gefunden.TrySetResult(null); // von uns beendet, oder unterbrochen – „nichts gefunden"
        };

        (ulong, BluetoothAddressType)? adresse = null;
        try
        {
            watcher.Start();
            // Whichever finishes first wins. If the 10-second delay wins, adresse stays null and
            // the no-device warning follows.
            if (await Task.WhenAny(gefunden.Task, Task.Delay(SuchDauer)) == gefunden.Task)
                adresse = await gefunden.Task;
        }
        catch (TachoFehler)
        {
            // A TachoFehler can only come from the Stopped handler, meaning the radio is off or
            // disabled.
            watcher.Stop();
            Setze(VerbindungsZustand.BluetoothAus); return;
        }
        catch (Exception ex)
        {
            watcher.Stop();
            Setze(VerbindungsZustand.Bereit);
            Melde(new Hinweis("Suche fehlgeschlagen", ex.Message, HinweisArt.Fehler)); return;
        }
        // The watcher is stopped on both success and timeout. It is not reused, because each
        // search creates a new one.
        watcher.Stop();


        if (adresse is null)
        {
            Setze(VerbindungsZustand.Bereit);
            Melde(new Hinweis("Keine Messstrecke gefunden",
                "Ist sie eingeschaltet? Sie nimmt nur eine Verbindung gleichzeitig an – " +
                "ist noch ein iPhone oder iPad verbunden, trenne es dort zuerst.",
                HinweisArt.Warnung));
            return;
        }

        (_adresse, _adressTyp) = adresse.Value;
        Setze(VerbindungsZustand.Gefunden);
    }

    // ---------------------------------------------------------------- verbinden

    public async Task VerbindenAsync()
    {
        // Without a known address this searches instead and returns. The connection itself needs a
        // second call.
        if (_adresse is null) { await SuchenAsync(); return; }
        if (!await FunkIstAnAsync()) { Setze(VerbindungsZustand.BluetoothAus); return; }

        // Cleared before building, so that a TrennenAsync arriving during AufbauenAsync can be
        // detected once it finishes.
        _nutzerGetrennt = false;
        Setze(VerbindungsZustand.Verbindet);

        try
        {
            await AufbauenAsync();
            // Der Nutzer kann inzwischen getrennt haben.
            if (_nutzerGetrennt) { Aufraeumen(); return; }
            Setze(VerbindungsZustand.Verbunden);
        }
        catch (Exception ex)
        {
            // A TachoFehler already carries a user-facing message. Only unexpected exceptions are
            // logged.
            if (ex is not TachoFehler) App.Protokollieren(ex);
            Aufraeumen();
            Setze(VerbindungsZustand.Bereit);
            Melde(new Hinweis("Verbinden hat nicht geklappt", Text(ex), HinweisArt.Fehler));
        }
    }

    public Task TrennenAsync()
    {
        // The flag is set first so that a running connect or reconnect loop sees it and stops
        // after its current step.
        _nutzerGetrennt = true;
        Aufraeumen();
        Setze(VerbindungsZustand.Bereit);
        return Task.CompletedTask;
    }

    /// <summary>Den Abstand schreiben und nachlesen.</summary>
    public async Task<ushort> AbstandSchreibenAsync(ushort mm)
    {
        var abstand = _abstand ?? throw new TachoFehler("Nicht verbunden.");

        // Little-endian, so 1500 mm is sent as the bytes DC 05.
        var schreiben = new DataWriter { ByteOrder = ByteOrder.LittleEndian };
        schreiben.WriteUInt16(mm);
        var ergebnis = await abstand.WriteValueWithResultAsync(
            schreiben.DetachBuffer(), GattWriteOption.WriteWithResponse);
        if (ergebnis.Status != GattCommunicationStatus.Success)
            throw new TachoFehler("Der Abstand ließ sich nicht schreiben.");

        // The value returned and raised is what the device reports after the write, not the value
        // that was requested.
        var tatsaechlich = await AbstandLesenAsync(abstand);
        AbstandGelesen?.Invoke(this, tatsaechlich);
        return tatsaechlich;
    }

    public async Task BefehlSendenAsync(Befehl befehl)
    {
        if (_befehl is null) throw new TachoFehler("Nicht verbunden.");

        var schreiben = new DataWriter();
        schreiben.WriteByte((byte)befehl);
        var ergebnis = await _befehl.WriteValueWithResultAsync(
            schreiben.DetachBuffer(), GattWriteOption.WriteWithResponse);
        if (ergebnis.Status != GattCommunicationStatus.Success)
            throw new TachoFehler("Der Befehl kam nicht an.");
    }

    private async Task AufbauenAsync()
    {
        // The null-forgiving operator relies on callers only reaching this point after a search
        // has stored an address.
        var geraet = await BluetoothLEDevice.FromBluetoothAddressAsync(_adresse!.Value, _adressTyp)
            ?? throw new TachoFehler("Die Messstrecke antwortet nicht.");
        _geraet = geraet;

        _sitzung = await GattSession.FromDeviceIdAsync(geraet.BluetoothDeviceId);
        // The session can be null. In that case the connection is simply not kept alive
        // explicitly.
        if (_sitzung is not null) _sitzung.MaintainConnection = true;

        // If a characteristic is missing, this throws with some fields already set, and the
        // caller's Aufraeumen releases them.
        _dienst = await DienstAsync(geraet);
        _status    = await MerkmalAsync(_dienst, StatusUuid);
        _ergebnis  = await MerkmalAsync(_dienst, ErgebnisUuid);
        _abstand   = await MerkmalAsync(_dienst, AbstandUuid);
        _befehl    = await MerkmalAsync(_dienst, BefehlUuid);

        // Handlers are attached before notifications are enabled, so the first notification cannot
        // be missed.
        _status.ValueChanged   += StatusGeaendert;
        _ergebnis.ValueChanged += ErgebnisGeaendert;

        await BenachrichtigenAsync(_status);
        await BenachrichtigenAsync(_ergebnis);

        // The disconnect handler is attached only after every step above has succeeded, so a
        // half-built connection never triggers reconnecting.
        geraet.ConnectionStatusChanged += VerbindungGeaendert;
        GeraeteName = string.IsNullOrWhiteSpace(geraet.Name) ? Name : geraet.Name;

        // The distance is read only when someone is subscribed, and it is raised on the calling
        // thread.
        if (AbstandGelesen is { } v) v(this, await AbstandLesenAsync(_abstand));

        // Einmal lesen, damit die Anzeige nicht auf die erste Veränderung warten muss.
        var status = await _status.ReadValueAsync(BluetoothCacheMode.Uncached);
        if (status.Status == GattCommunicationStatus.Success)
        {
            var paket = Bytes(status.Value);
            // A short packet is ignored, and the UI then waits for the first notification.
            if (paket.Length >= StatusPaket.Laenge)
                StatusEmpfangen?.Invoke(this, StatusPaket.Auspacken(paket));
        }
    }

    /// <summary>Bis zu fünfmal versuchen – beim Dienst kommt recht regelmäßig ein Zugriffsfehler.</summary>
    private static async Task<GattDeviceService> DienstAsync(BluetoothLEDevice geraet)
    {
        for (int versuch = 1; ; versuch++)
        {
            // Attempts 1 and 2 bypass the Windows cache, while attempts 3 to 5 accept cached
            // services.
            var cache = versuch <= 2 ? BluetoothCacheMode.Uncached : BluetoothCacheMode.Cached;
            try
            {
                var ergebnis = await geraet.GetGattServicesForUuidAsync(DienstUuid, cache);
                if (ergebnis.Status == GattCommunicationStatus.Success && ergebnis.Services.Count > 0)
                    return ergebnis.Services[0];

                // A failure status on attempt 5 throws. A COMException on attempt 5 is not caught
                // by the filter and propagates unchanged.
                if (versuch >= 5) throw new TachoFehler("Die Messstrecke ist nicht erreichbar.");
            }
            catch (System.Runtime.InteropServices.COMException) when (versuch < 5)
            { /* noch einmal */ }

            // The waits grow as 400, 800, 1200 and 1600 ms, about 4 seconds in total before the
            // last attempt.
            await Task.Delay(400 * versuch);
        }
    }

    private static async Task<GattCharacteristic> MerkmalAsync(GattDeviceService dienst, Guid uuid)
    {
        // Any failure is reported as a firmware mismatch, including a read error.
        var ergebnis = await dienst.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);
        if (ergebnis.Status != GattCommunicationStatus.Success || ergebnis.Characteristics.Count == 0)
            throw new TachoFehler("Die Firmware passt nicht zu dieser App.");
        return ergebnis.Characteristics[0];
    }

    private static async Task BenachrichtigenAsync(GattCharacteristic merkmal)
    {
        // Writes the client characteristic configuration descriptor so the device starts sending
        // notifications.
        var ergebnis = await merkmal.WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue.Notify);
        if (ergebnis != GattCommunicationStatus.Success)
            throw new TachoFehler("Die Messstrecke schickt keine Daten.");
    }

    private static async Task<ushort> AbstandLesenAsync(GattCharacteristic merkmal)
    {
        var ergebnis = await merkmal.ReadValueAsync(BluetoothCacheMode.Uncached);
        var daten = ergebnis.Status == GattCommunicationStatus.Success ? Bytes(ergebnis.Value) : [];
        if (daten.Length < 2) throw new TachoFehler("Der Abstand ließ sich nicht lesen.");
        // Little-endian: the bytes DC 05 give 0xDC | (0x05 << 8) = 1500. Any bytes beyond the
        // first two are ignored.
        return (ushort)(daten[0] | (daten[1] << 8));
    }

    // Ereignisse kommen auf irgendeinem Thread – einmal in den der Oberfläche.
    private void StatusGeaendert(GattCharacteristic _, GattValueChangedEventArgs e)
    {
        var daten = Bytes(e.CharacteristicValue);
        // Packets that are too short are dropped silently. Parsing happens on the callback thread,
        // and only the event is moved to the UI.
        if (daten.Length < StatusPaket.Laenge) return;
        var paket = StatusPaket.Auspacken(daten);
        AufUi(() => StatusEmpfangen?.Invoke(this, paket));
    }

    private void ErgebnisGeaendert(GattCharacteristic _, GattValueChangedEventArgs e)
    {
        var daten = Bytes(e.CharacteristicValue);
        if (daten.Length < ErgebnisPaket.Laenge) return;
        var paket = ErgebnisPaket.Auspacken(daten);
        AufUi(() => ErgebnisEmpfangen?.Invoke(this, paket));
    }

    private void VerbindungGeaendert(BluetoothLEDevice geraet, object _)
    {
        // Any status other than Connected starts the reconnect loop on the UI thread without
        // awaiting it.
        if (geraet.ConnectionStatus != BluetoothConnectionStatus.Connected)
            AufUi(() => _ = WiederverbindenAsync());
    }

    /// <summary>Nach einem Verbindungsabbruch eine Weile lang versuchen, die
    /// Verbindung wieder aufzubauen.</summary>
    private async Task WiederverbindenAsync()
    {
        // The loop runs only from Verbunden. A second disconnect event then finds Wiederverbinden
        // and returns, so only one loop runs.
        if (_nutzerGetrennt || Zustand != VerbindungsZustand.Verbunden) return;
        Setze(VerbindungsZustand.Wiederverbinden);
        Aufraeumen();

        // Each failed attempt is followed by a 1.5-second pause. One attempt can itself take
        // several seconds because of DienstAsync's retries.
        var ende = DateTime.UtcNow + WiederverbindenDauer;
        while (!_nutzerGetrennt && DateTime.UtcNow < ende)
        {
            try
            {
                await AufbauenAsync();
                // Der Nutzer kann inzwischen getrennt haben.
                if (_nutzerGetrennt) { Aufraeumen(); return; }
                Setze(VerbindungsZustand.Verbunden);
                return;
            }
            catch
            {
                Aufraeumen();
                await Task.Delay(1500);
            }
        }
        // The address is kept, so VerbindenAsync can try again later without a new search.
        if (!_nutzerGetrennt) Setze(VerbindungsZustand.Getrennt);
    }

    private void Aufraeumen()
    {
        // Handlers are unhooked before the references are dropped, so stale objects cannot raise
        // events into this instance.
        if (_status   is not null) _status.ValueChanged   -= StatusGeaendert;
        if (_ergebnis is not null) _ergebnis.ValueChanged -= ErgebnisGeaendert;
        if (_geraet   is not null) _geraet.ConnectionStatusChanged -= VerbindungGeaendert;

        _status = _ergebnis = _abstand = _befehl = null;
        // The service, session and device are disposed in that order, and the next AufbauenAsync
        // builds them fresh.
        _dienst?.Dispose(); _dienst = null;
        _sitzung?.Dispose(); _sitzung = null;
        _geraet?.Dispose(); _geraet = null;
    }

    // ------------------------------------------------------------------ Funk

    private async Task<bool> FunkIstAnAsync()
    {
        try
        {
            // The radio is looked up once and cached together with its StateChanged subscription.
            if (_radio is null)
            {
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                if (adapter is null) return false;
                _radio = await adapter.GetRadioAsync();
                if (_radio is not null) _radio.StateChanged += FunkGeaendert;
            }
            // If no radio object is available, Bluetooth is assumed to be on.
            return _radio is null || _radio.State == RadioState.On;
        }
        catch { return false; }
    }

    private void FunkGeaendert(Radio radio, object _)
    {
        // The radio state is read on the callback thread, and the state change is applied on the
        // UI thread.
        var an = radio.State == RadioState.On;
        AufUi(() =>
        {
            // Only idle states switch to BluetoothAus. Connected states are handled by the
            // connection-status events instead.
            if (an && Zustand == VerbindungsZustand.BluetoothAus)
                Setze(VerbindungsZustand.Bereit);
            else if (!an && Zustand is VerbindungsZustand.Bereit or VerbindungsZustand.Gefunden)
                Setze(VerbindungsZustand.BluetoothAus);
        });
    }

    // ------------------------------------------------------------------ Helfer

    private void Setze(VerbindungsZustand zustand)
    {
        // Setting the same state again raises no event.
        if (Zustand == zustand) return;
        Zustand = zustand;
        ZustandGeaendert?.Invoke(this, EventArgs.Empty);
    }

    private void Melde(Hinweis hinweis) => HinweisAnzeigen?.Invoke(this, hinweis);

    private void AufUi(Action aktion)
    {
        // The action runs inline when already on the UI thread. The result of TryEnqueue is
        // ignored.
        if (_ui.HasThreadAccess) aktion();
        else _ui.TryEnqueue(() => aktion());
    }

    private static byte[] Bytes(IBuffer puffer)
    {
        // Copies the whole buffer into a new array of the same length.
        var daten = new byte[puffer.Length];
        using var lesen = DataReader.FromBuffer(puffer);
        lesen.ReadBytes(daten);
        return daten;
    }

    /// <summary>
    /// Exceptions other than TachoFehler are replaced by a generic hint about power and range.
    /// </summary>
    private static string Text(Exception ex) => ex is TachoFehler t
        ? t.Message
        : "Die Messstrecke antwortet nicht. Ist sie eingeschaltet und in der Nähe?";
}
