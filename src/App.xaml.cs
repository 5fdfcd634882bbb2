/*
 * Starts the WinUI app in German, builds the shared view model before creating and showing the
 * main window, and writes any unhandled or startup exception to an error log.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using Tacho.Services;
using Tacho.ViewModels;

namespace Tacho;

public partial class App : Application
{
    public App()
    {
        Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = "de-DE";
        InitializeComponent();
        UnhandledException += (_, e) => Protokollieren(e.Exception);
    }

    public static HauptViewModel Haupt { get; private set; } = null!;
    public static MainWindow Fenster { get; private set; } = null!;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Awaited before the window is created, so Haupt is already assigned once MainWindow
            // exists.
            Haupt = await HauptViewModel.ErstellenAsync(DispatcherQueue.GetForCurrentThread());
            Fenster = new MainWindow();
            Fenster.Activate();
        }
        catch (Exception e)
        {
            Protokollieren(e);
            // Rethrown after logging so a failed start is not silently swallowed.
            throw;
        }
    }

    internal static void Protokollieren(Exception ex)
    {
        try
        {
            // Each entry is an ISO 8601 timestamp, the full exception text and a blank line; write
            // failures are ignored so logging itself never throws.
            File.AppendAllText(Path.Combine(Speicherort.Ordner, "fehler.log"), $"{DateTimeOffset.Now:o}\n{ex}\n\n");
        }
        catch
        {
        }
    }
}
