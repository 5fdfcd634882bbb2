using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Tacho.Models;

namespace Tacho.Services;

/// <summary>
/// Liest und schreibt die Fahrten als JSON-Datei im Ordner <see cref="Speicherort.Ordner"/>.
///
/// Die Datei enthält nur die Messwerte, keine abgeleiteten Geschwindigkeiten.
/// </summary>
public sealed class VerlaufSpeicher
{
    /// <summary>
    /// The file sits in the folder from Speicherort.Ordner; the temporary and backup files sit next
    /// to it with the suffixes .neu and .kaputt.
    /// </summary>
    private readonly string _pfad = Path.Combine(Speicherort.Ordner, "verlauf.json");
    /// <summary>
    /// Lets only one save run at a time, so two saves never write the same .neu file at once.
    /// </summary>
    private readonly SemaphoreSlim _sperre = new(1, 1);

    private static readonly JsonSerializerOptions Optionen = new() { WriteIndented = true };

    /// <summary>Alle gespeicherten Fahrten. Leer beim ersten Start.</summary>
    public List<Messung> Laden()
    {
        try
        {
            if (!File.Exists(_pfad)) return [];
            var json = File.ReadAllText(_pfad);
            // A file that holds the JSON null gives an empty list, not null.
            return JsonSerializer.Deserialize<List<Messung>>(json, Optionen) ?? [];
        }
        catch (JsonException)
        {
            // Eine beschädigte Datei merken wir uns, statt sie beim nächsten Speichern
            // stillschweigend durch eine leere zu ersetzen.
            File.Copy(_pfad, _pfad + ".kaputt", overwrite: true);
            // Only broken JSON is caught here; read errors such as a locked file are passed on to
            // the caller.
            return [];
        }
    }

    /// <summary>
    /// Schreibt in eine Zwischendatei und tauscht sie dann aus. Stürzt die App mitten im
    /// Schreiben ab, bleibt die alte Datei gültig.
    /// </summary>
    public async Task SpeichernAsync(IReadOnlyList<Messung> fahrten)
    {
        // Serialised before the lock is taken, so waiting callers do not hold up the work.
        var json = JsonSerializer.Serialize(fahrten, Optionen);

        await _sperre.WaitAsync();
        try
        {
            var neu = _pfad + ".neu";
            await File.WriteAllTextAsync(neu, json);
            // The target file only ever holds a fully written state, never a half-written one.
            File.Move(neu, _pfad, overwrite: true);  // atomar
        }
        finally
        {
            _sperre.Release();
        }
    }

    /// <summary>Fünf fertige Fahrten als Beispieldaten.</summary>
    public static List<Messung> Beispiele()
    {
        // Fünf Fahrten, ein Abstand von fünfundzwanzig Zentimetern.
        var dauern = new uint[] { 412_300, 388_910, 455_020, 401_770, 372_450 };
        // The start lies ten minutes back for five runs, so the last example run is two minutes
        // old.
        var start = DateTimeOffset.Now.AddMinutes(-dauern.Length * 2);

        return dauern.Select((d, i) => new Messung
        {
            Nummer = i + 1,
            Zeitpunkt = start.AddMinutes(i * 2),
            DauerUs = d,
            AbstandMm = 250,
            Richtung = 0,
        }).ToList();
    }
}
