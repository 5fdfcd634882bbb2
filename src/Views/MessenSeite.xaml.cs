using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Tacho.ViewModels;

namespace Tacho.Views;

public sealed partial class MessenSeite : Page
{
    public MessenSeite()
    {
        InitializeComponent();

        // Nur solange die Seite steht; sonst hielte das ViewModel jede frühere Seite fest.
        Loaded += (_, _) => ViewModel.PropertyChanged += StartGeaendert;
        Unloaded += (_, _) => ViewModel.PropertyChanged -= StartGeaendert;
    }

    private void StartGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MessenViewModel.IstGestartet))
            FokusWeitergeben();
    }

    public MessenViewModel ViewModel => App.Haupt.Messen;

    // Liegt der Fokus auf dem Starten- oder Abbrechen-Knopf, wird er nach dem
    // Umschalten auf den jeweils sichtbaren Knopf gezogen.
    private void FokusWeitergeben()
    {
        // XamlRoot stays null until the page is in a visual tree, and GetFocusedElement needs it.
        if (XamlRoot is null)
            return;
        var fokus = FocusManager.GetFocusedElement(XamlRoot);
        if (fokus != StartenKnopf && fokus != AbbrechenKnopf)
            return;
        var ziel = ViewModel.IstGestartet ? AbbrechenKnopf : StartenKnopf;
        // Deferred because the bindings may not have swapped the buttons' Visibility yet; a
        // collapsed button cannot take focus.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (ziel.Visibility == Visibility.Visible)
                ziel.Focus(FocusState.Keyboard);
        });
    }
}
