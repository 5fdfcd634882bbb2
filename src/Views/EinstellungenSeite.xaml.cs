using Microsoft.UI.Xaml.Controls;
using Tacho.ViewModels;

namespace Tacho.Views;

/// <summary>
/// Einheit und Design wählen; dazu die Version und, in der Demo, ein Hinweis darauf.
/// </summary>
public sealed partial class EinstellungenSeite : Page
{
    public EinstellungenSeite() => InitializeComponent();

    public EinstellungenViewModel ViewModel => App.Haupt.EinstellungenSeite;
}
