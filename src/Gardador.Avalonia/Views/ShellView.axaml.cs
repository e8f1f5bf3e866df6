/*
 * Runs the shell's code-behind: the settings button opens a SettingsWindow, and on first load it
 * checks the entry assembly's version with UpdateService and shows an UpdateWindow if an update is
 * available. Both windows open modally over the desktop main window when there is one, or modeless
 * otherwise.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Avalonia.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        var win = new SettingsWindow { DataContext = new SettingsViewModel() };
        var owner = (Application.Current?.ApplicationLifetime
                     as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is not null) await win.ShowDialog(owner);
        else win.Show();
    }

    /// <summary>
    /// Static, so the check runs once across all ShellView instances and repeated Loaded events.
    /// </summary>
    private static bool _updateChecked;

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_updateChecked) return;
        // Set before the await, so a Loaded event raised while the check is running returns early.
        _updateChecked = true;
        try
        {
            var current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                          ?? new Version(0, 0, 0, 0);
            var info = await UpdateService.CheckAsync(current);
            if (info is null || !info.Available) return;

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var win = new UpdateWindow();
                // Passes win.Close so the view model can dismiss its own window.
                win.DataContext = new UpdateViewModel(info, win.Close);
                var owner = (Application.Current?.ApplicationLifetime
                             as IClassicDesktopStyleApplicationLifetime)
                            ?.MainWindow;
                if (owner is not null) await win.ShowDialog(owner);
                else win.Show();
            });
        }
        catch { }
    }
}
