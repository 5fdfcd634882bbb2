/*
 * A XAML user control that exposes the shared App.Haupt view model and its Start part as
 * properties, reading App.Haupt again on every access.
 */
using Microsoft.UI.Xaml.Controls;

namespace Tacho.Views;

public sealed partial class StartAnsicht : UserControl
{
    public StartAnsicht()
    {
        InitializeComponent();
    }

    public Tacho.ViewModels.HauptViewModel Haupt
    {
        get
        {
            return App.Haupt;
        }
    }

    public Tacho.ViewModels.StartViewModel ViewModel
    {
        get
        {
            // Not cached, so the result follows whichever Start object App.Haupt holds at the time
            // of the call.
            return App.Haupt.Start;
        }
    }
}
