using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Tacho;

/// <summary>
/// Tachos Hauptfenster: transparente Titelleiste, Startansicht und Navigationsbereich.
/// </summary>
public sealed partial class MainWindow : Window
{
	[DllImport("user32.dll")]
	private static extern uint GetDpiForWindow(nint hwnd);

	public MainWindow()
	{
		InitializeComponent();

		// Transparente Titelleiste: der Inhalt reicht bis unter die Fensterbuttons.
		ExtendsContentIntoTitleBar = true;
		SetTitleBar(Titelleiste);
		AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
		AppWindow.SetIcon("Assets/Tacho.ico");

		GroesseSetzen(960, 680);

		// Mindestmaße des Presenters gelten in physischen Pixeln und werden
		// daher aus effektiven Pixeln umgerechnet.
		if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter praesenter)
		{
			praesenter.PreferredMinimumWidth = Skaliert(480);
			praesenter.PreferredMinimumHeight = Skaliert(520);
		}

		// Applied once at startup and again on every settings change, so both themes always match
		// the stored design.
		DesignAnwenden();
		Haupt.Einstellungen.Geaendert += (_, _) => DesignAnwenden();
		Haupt.PropertyChanged += HauptGeaendert;
	}

	/// <summary>Das gemeinsame Haupt-ViewModel der App.</summary>
	public ViewModels.HauptViewModel Haupt => App.Haupt;

	/// <summary>
	/// Die Startansicht ist die ganze Oberfläche, bevor eine Verbindung steht.
	/// Der Wechsel blendet zwischen beiden Ebenen um.
	/// </summary>
	private void HauptGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// All other view model properties are ignored here.
		if (e.PropertyName != nameof(Haupt.IstVerbunden))
			return;

		if (Haupt.IstVerbunden)
		{
			// Ohne Auswahl startet die Messansicht.
			Navigation.SelectedItem ??= MessenEintrag;
			Ueberblenden(HauptEbene, StartEbene);
		}
		else
		{
			Ueberblenden(StartEbene, HauptEbene);
		}
	}

	private static async void Ueberblenden(UIElement neu, UIElement alt)
	{
		// The new layer must be visible before its opacity changes, otherwise a fade from
		// collapsed would not be shown.
		neu.Visibility = Visibility.Visible;
		neu.Opacity = 1;
		alt.Opacity = 0;
		// Hit testing moves at once, so the fading layer no longer takes input during the delay.
		alt.IsHitTestVisible = false;
		neu.IsHitTestVisible = true;

		await Task.Delay(320);
		// The opacity check skips collapsing when a later switch has made this layer visible again
		// within the 320 ms delay; without it a quick reconnect could hide the active layer.
		if (alt.Opacity == 0)
			alt.Visibility = Visibility.Collapsed;
	}

	/// <summary>Die Navigationsansichten; die Einstellungen stehen eigenständig unten im Menü.</summary>
	private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
	{
		Type seitenart;
		if (args.IsSettingsSelected)
		{
			seitenart = typeof(Views.EinstellungenSeite);
		}
		else
		{
			// Items without a string tag, and the Messen item, fall back to the measuring page.
			seitenart = ((args.SelectedItem as NavigationViewItem)?.Tag as string) switch
			{
				"Verlauf" => typeof(Views.VerlaufSeite),
				"Strecke" => typeof(Views.StreckeSeite),
				_ => typeof(Views.MessenSeite)
			};
		}

		// Reselecting the current page would otherwise push a duplicate entry onto the frame's
		// history.
		if (Inhalt.CurrentSourcePageType != seitenart)
			Inhalt.Navigate(seitenart, null, args.RecommendedNavigationTransitionInfo);
	}

	// ------------------------------------------------------------------
	// Design und Fenstergröße
	// ------------------------------------------------------------------

	private void DesignAnwenden()
	{
		var design = Haupt.Einstellungen.Design;

		// Das Fensterthema folgt der Einstellung; im Modus „System" gilt die
		// Windows-Einstellung.
		Wurzel.RequestedTheme = design switch
		{
			Services.Design.Hell => ElementTheme.Light,
			Services.Design.Dunkel => ElementTheme.Dark,
			_ => ElementTheme.Default
		};

		// Das Titelleisten-Thema steuert die systemseitige Einfärbung der Bedienelemente.
		AppWindow.TitleBar.PreferredTheme = design switch
		{
			Services.Design.Hell => Microsoft.UI.Windowing.TitleBarTheme.Light,
			Services.Design.Dunkel => Microsoft.UI.Windowing.TitleBarTheme.Dark,
			_ => Microsoft.UI.Windowing.TitleBarTheme.UseDefaultAppMode
		};
	}

	private void GroesseSetzen(int breite, int hoehe)
	{
		// Die effektive Größe in physische Pixel umrechnen.
		AppWindow.Resize(new Windows.Graphics.SizeInt32(Skaliert(breite), Skaliert(hoehe)));
	}

	/// <summary>Effektive Pixel (96 DPI-Basis) in physische Pixel des Bildschirms umrechnen.</summary>
	private int Skaliert(int effektiv)
		=> (int)Math.Round(effektiv * GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)) / 96.0);
}
