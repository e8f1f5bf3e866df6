/*
 * Settings dialog logic: it loads its XAML layout, runs an update check that reports progress in a
 * status text and opens an update dialog when a newer version exists, and on save copies the bound
 * view model's values into the shared settings store. It then persists them and applies theme,
 * font and scale to the running app. Cancel closes the window without writing anything.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Avalonia.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private async void OnCheckUpdate(object? sender, RoutedEventArgs e)
    {
        var status = this.FindControl<TextBlock>("UpdateStatus");
        var cur = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
        if (status != null) status.Text = "Проверяем…";
        var info = await UpdateService.CheckAsync(cur);
        // A null result is reported as a network failure and ends the check.
        if (info == null) { if (status != null) status.Text = "Не удалось проверить (нет сети)."; return; }
        if (!info.Available) { if (status != null) status.Text = $"У вас последняя версия ({info.CurrentVersion})."; return; }
        if (status != null) status.Text = $"Доступна {info.LatestVersion} — открываю…";
        var w = new UpdateWindow();
        // Passing w.Close lets the view model close its own dialog.
        w.DataContext = new UpdateViewModel(info, w.Close);
        await w.ShowDialog(this);
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            // Blank input stores null; otherwise surrounding spaces and trailing slashes are
            // dropped, so ' host/api// ' becomes 'host/api'.
            SettingsStore.Current.ApiBaseUrl = string.IsNullOrWhiteSpace(vm.ApiBaseUrl)
                ? null : vm.ApiBaseUrl.Trim().TrimEnd('/');
            // Theme index 1 saves Dark; any other index saves Light.
            SettingsStore.Current.Theme = vm.ThemeIndex == 1 ? "Dark" : "Light";
            // The default font choice is stored as null.
            var font = vm.SelectedFont == SettingsViewModel.DefaultFontChoice ? null : vm.SelectedFont;
            SettingsStore.Current.FontFamily = font;
            SettingsStore.Current.UiScale = vm.SelectedScale;
            // An empty list (not loaded, or its load failed) offers no choice, so the saved one stays.
            if (vm.DefaultLocations.Count > 0)
                SettingsStore.Current.DefaultLocationId = vm.SelectedLocation?.BuyerLocationId;
            SettingsStore.Save();
            if (Application.Current is { } app)
                app.RequestedThemeVariant = vm.ThemeIndex == 1 ? ThemeVariant.Dark : ThemeVariant.Light;
            App.ApplyFont(font);
            App.ApplyScale(vm.SelectedScale);
        }
        // Also reached when DataContext is not a SettingsViewModel, so the window closes without
        // saving.
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
