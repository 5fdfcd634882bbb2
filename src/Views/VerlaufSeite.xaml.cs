/*
 * Code-behind for the trip history page that passes deletion and export requests to the shared
 * history view model. Single trips are removed from a clicked element's data context or with the
 * Delete key, which then reselects a nearby row. Clearing everything first asks for confirmation.
 * Export picks a target file, writes the view model's CSV text as UTF-8 and reports failures as an
 * error notice.
 */
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Tacho.Services;
using Tacho.ViewModels;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Tacho.Views;

/// <summary>
/// Der Verlauf der gemessenen Fahrten mit Anzahl, Streuung und Mittelwert.
/// Eine Fahrt wird über das Kontextmenü oder die Entf-Taste gelöscht,
/// der ganze Verlauf mit einem Knopf.
/// </summary>
public sealed partial class VerlaufSeite : Page
{
    public VerlaufSeite() => InitializeComponent();

    /// <summary>
    /// Comes from App.Haupt, so the page shares this instance with the rest of the app instead of
    /// creating its own.
    /// </summary>
    public VerlaufViewModel ViewModel => App.Haupt.Verlauf;

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // The sender's data context is the row's trip, so the handler needs no list selection; any
        // other context is ignored.
        if ((sender as FrameworkElement)?.DataContext is FahrtEintrag f)
            ViewModel.Loeschen(f);
    }

    private void Liste_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Other keys, or Delete with no trip selected, return without setting Handled, so the
        // event keeps routing.
        if (e.Key != VirtualKey.Delete || Liste.SelectedItem is not FahrtEintrag f)
            return;

        // Die Auswahl springt nach dem Entfernen sonst ins Leere.
        int alt = Liste.SelectedIndex;
        ViewModel.Loeschen(f);
        // Example: five trips with the last (index 4) deleted leaves four, so Min(4, 3) selects
        // index 3.
        if (ViewModel.Fahrten.Count > 0)
            Liste.SelectedIndex = Math.Min(alt, ViewModel.Fahrten.Count - 1);
        e.Handled = true;
    }

    private async void AlleLoeschen_Click(object sender, RoutedEventArgs e)
    {
        // With Close as the default button, Enter cancels instead of deleting.
        var dlg = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "Alle Fahrten löschen?",
            Content = "Der Verlauf ist danach leer. Das lässt sich nicht rückgängig machen.",
            PrimaryButtonText = "Alle löschen",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dlg.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.AlleLoeschen();
    }

    private async void Exportieren_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"Tacho {DateTime.Now:yyyy-MM-dd}",
        };
        picker.FileTypeChoices.Add("CSV-Datei", [".csv"]);
        // A desktop WinUI app must bind the picker to its window handle before showing it.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Fenster));

        var datei = await picker.PickSaveFileAsync();
        // Null means the user cancelled the picker.
        if (datei is null) return;

        try
        {
            // Mit Byte-Order-Marke, damit Excel die Datei als UTF-8 liest.
            var inhalt = Encoding.UTF8.GetPreamble()
                .Concat(Encoding.UTF8.GetBytes(ViewModel.CsvInhalt()))
                .ToArray();
            await FileIO.WriteBytesAsync(datei, inhalt);
        }
        catch (Exception x)
        {
            // Errors from building the CSV or writing the file become a notice instead of leaving
            // this async void handler.
            App.Haupt.Zeige(new Hinweis("Export fehlgeschlagen", x.Message, HinweisArt.Fehler));
        }
    }
}
