/*
 * Detects whether the app runs with package identity and, from that, picks its local data folder
 * and the major.minor.build version it shows.
 */
using System;
using System.IO;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Tacho.Services;

public sealed class TachoFehler(string nachricht) : Exception(nachricht);

public static class Speicherort
{
    public static bool IstVerpackt { get; } = PaketPruefen();

    /// <summary>
    /// Must stay below IstVerpackt, since static initializers run in textual order and
    /// OrdnerErmitteln reads IstVerpackt.
    /// </summary>
    public static string Ordner { get; } = OrdnerErmitteln();

    public static string Version => IstVerpackt
        ? $"{Package.Current.Id.Version.Major}.{Package.Current.Id.Version.Minor}.{Package.Current.Id.Version.Build}"
        : typeof(Speicherort).Assembly.GetName().Version is { } version
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "–";

    static bool PaketPruefen()
    {
        try
        {
            // Package.Current throws when the process has no package identity, so reaching the
            // next line means the app is packaged.
            _ = Package.Current.Id;
            return true;
        }
        catch
        {
            return false;
        }
    }

    static string OrdnerErmitteln()
    {
        if (IstVerpackt)
        {
            return ApplicationData.Current.LocalFolder.Path;
        }

        string ordner = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Tacho");
        // Creates the folder if it is missing and leaves an existing one as it is.
        Directory.CreateDirectory(ordner);
        return ordner;
    }
}
