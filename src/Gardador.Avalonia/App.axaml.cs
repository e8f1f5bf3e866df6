/*
 * Sets up the Avalonia application: at startup it applies the stored theme and font from
 * SettingsStore, then opens a MainWindow bound to a new RootViewModel. The static helpers let
 * other code change the font or scale later.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Gardador.Avalonia.ViewModels;
using Gardador.Avalonia.Views;
using Gardador.Core;

namespace Gardador.Avalonia;

public class App : Application
{
    public const string DefaultFont = "Segoe UI";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public static void ApplyFont(string name)
    {
        // A null, empty or whitespace-only name falls back to DefaultFont.
        var family = string.IsNullOrWhiteSpace(name) ? DefaultFont : name;
        var app = Application.Current;
        // Before the application exists, the font request is dropped.
        if (app != null)
            app.Resources["AppFontFamily"] = new FontFamily(family);
    }

    public static void ApplyScale(double scale)
    {
        // The scale is ignored unless the app has a classic desktop lifetime whose main window is
        // a MainWindow.
        if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime c
            && c.MainWindow is MainWindow mw)
        {
            mw.ApplyScale(scale);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Any stored theme other than exactly "Dark" gives the light theme.
        RequestedThemeVariant = SettingsStore.Current.Theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        ApplyFont(SettingsStore.Current.FontFamily);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new RootViewModel() };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
