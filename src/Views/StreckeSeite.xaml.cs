using Microsoft.UI.Xaml.Controls;
using Tacho.ViewModels;

namespace Tacho.Views;

/// <summary>
/// Die Messstrecke: beide Lichtschranken, Gerät, Läufe und der Abstand zwischen den Strahlen.
/// </summary>
public sealed partial class StreckeSeite : Page
{
    public StreckeSeite() => InitializeComponent();

    public StreckeViewModel ViewModel => App.Haupt.Strecke;
}
