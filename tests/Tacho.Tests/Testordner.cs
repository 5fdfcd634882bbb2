using System.Runtime.CompilerServices;
using Tacho.Services;

namespace Tacho.Tests;

/// <summary>
/// Richtet Speicherort.Ordner vor seiner ersten Verwendung auf einen frischen temporären Ordner.
/// </summary>
internal static class Testordner
{
    [ModuleInitializer]
    internal static void Setzen()
    {
        var pfad = Directory.CreateTempSubdirectory("tacho-tests-").FullName;
        // On Linux LocalApplicationData follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", pfad);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(pfad, recursive: true);
        // Elsewhere the variable is ignored; the tests stop rather than write into a real user's folder.
        if (!Speicherort.Ordner.StartsWith(pfad, StringComparison.Ordinal))
            throw new InvalidOperationException($"Speicherort.Ordner liegt nicht im Testordner: {Speicherort.Ordner}");
    }
}
