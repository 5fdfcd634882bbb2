/*
 * Loads the display unit and design from einstellungen.json in Speicherort.Ordner. Whenever either
 * value changes, it writes both values back and raises Geaendert.
 */
using System.IO;
using System.Text.Json;
using Tacho.Models;

namespace Tacho.Services;

/// <summary>Die Einstellungen liegen in einer gemeinsamen Datei.</summary>
public sealed class Einstellungen
{
    private readonly string _pfad = Path.Combine(Speicherort.Ordner, "einstellungen.json");

    private Einheit _einheit;
    private Design _design;

    public Einstellungen()
    {
        try
        {
            if (File.Exists(_pfad))
            {
                // A missing file or invalid JSON leaves the enum defaults; only JsonException is
                // caught, so other read errors leave the constructor.
                var daten = JsonSerializer.Deserialize<Daten>(File.ReadAllText(_pfad));
                if (daten is not null) { _einheit = daten.Einheit; _design = daten.Design; }
            }
        }
        catch (JsonException) { }
    }

    /// <summary>In welcher Einheit Tempo angezeigt wird. Die Messung ist davon unberührt.</summary>
    public Einheit Einheit
    {
        get => _einheit;
        // Setting the same value again neither writes the file nor raises the event.
        set { if (_einheit == value) return; _einheit = value; Speichern(); }
    }

    /// <summary>Hell, dunkel oder dem System folgend.</summary>
    public Design Design
    {
        get => _design;
        set { if (_design == value) return; _design = value; Speichern(); }
    }

    /// <summary>Meldet jede gespeicherte Änderung.</summary>
    public event EventHandler? Geaendert;

    private void Speichern()
    {
        // Overwrites the whole file with both values; if the write throws, Geaendert is not
        // raised.
        File.WriteAllText(_pfad, JsonSerializer.Serialize(new Daten(_einheit, _design)));
        Geaendert?.Invoke(this, EventArgs.Empty);
    }

    private sealed record Daten(Einheit Einheit, Design Design);
}

public sealed record Hinweis(string Titel, string Text,
                             HinweisArt Art);
