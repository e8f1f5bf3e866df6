/*
 * Tests for the settings window and the update check. The first saves through the window's
 * "Сохранить" button, reads settings.json back from the application-data folder to check URL,
 * theme, font, scale and default consignee, then checks that a save with the consignee list
 * unreachable keeps the chosen consignee; the finally block restores the shared settings. The
 * second checks the update feed against the stub, then with the server unreachable, then with a
 * newer version set through an environment variable, and finally downloads the installer.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Gardador.Avalonia.ViewModels;
using Gardador.Avalonia.Views;
using Gardador.Core;

namespace Gardador.Tests;

public class SettingsAndUpdateTests
{
    [AvaloniaFact]
    public async Task SaveStoresSettingsAndAppliesTheTheme()
    {
        await TestEnv.LoginAsync();
        var vm = new SettingsViewModel();
        Assert.Equal("По умолчанию", vm.FontChoices[0]);
        Assert.Equal(1.0, vm.SelectedScale);
        await TestEnv.Until(() => vm.DefaultLocations.Count == 2);
        var w = new SettingsWindow { DataContext = vm };
        w.Show();
        // The trailing slash and space must be trimmed: the saved URL is compared with
        // TestEnv.ApiUrl itself.
        vm.ApiBaseUrl = TestEnv.ApiUrl + "/ ";
        vm.ThemeIndex = 1;
        vm.ScaleIndex = Array.IndexOf(vm.ScaleChoices, "125%");
        vm.SelectedLocation = vm.DefaultLocations[0];
        try
        {
            // Raising Click on the window's own button runs the view's handler, so saving is
            // tested through the window and not through the view model alone.
            w.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Сохранить")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            // The file is read from disk to check what the save actually wrote, not only the
            // in-memory settings.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GardadorAvalonia", "settings.json");
            var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file))!;
            Assert.Equal(TestEnv.ApiUrl, saved.ApiBaseUrl);
            Assert.Equal("Dark", saved.Theme);
            Assert.Null(saved.FontFamily);
            Assert.Equal(1.25, saved.UiScale);
            Assert.Equal("loc-1", saved.DefaultLocationId);
            // A new view model must read the saved theme back as index 1.
            Assert.Equal(1, new SettingsViewModel().ThemeIndex);

            // With the consignee list unreachable, saving keeps the chosen default consignee.
            SettingsStore.Current.ApiBaseUrl = "http://127.0.0.1:1";
            var offline = new SettingsWindow { DataContext = new SettingsViewModel() };
            offline.Show();
            offline.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Сохранить")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("loc-1", SettingsStore.Current.DefaultLocationId);
        }
        finally
        {
            // SettingsStore is shared by all tests, so URL, consignee, theme and scale are reset
            // and saved even when an assertion above fails.
            SettingsStore.Current.ApiBaseUrl = SettingsStore.Current.DefaultLocationId = null;
            SettingsStore.Current.Theme = "Light";
            SettingsStore.Current.UiScale = 1.0;
            SettingsStore.Save();
            Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
        }
    }

    [AvaloniaFact]
    public async Task UpdateFeedAndInstallerDownload()
    {
        var current = typeof(Gardador.Avalonia.App).Assembly.GetName().Version!;
        // Checked against the running assembly's own version, the stub's feed must report no
        // update.
        Assert.False((await UpdateService.CheckAsync(current))!.Available);

        Environment.SetEnvironmentVariable("ELF_API_BASE_URL", "http://127.0.0.1:1");
        // An unreachable server must give null rather than throw.
        Assert.Null(await UpdateService.CheckAsync(current));
        Environment.SetEnvironmentVariable("ELF_API_BASE_URL", TestEnv.ApiUrl);

        // STUB_LATEST_VERSION makes the feed report 1.2.0; the finally block clears it so later
        // checks are unaffected.
        Environment.SetEnvironmentVariable("STUB_LATEST_VERSION", "1.2.0");
        UpdateInfo info;
        try { info = (await UpdateService.CheckAsync(current))!; }
        finally { Environment.SetEnvironmentVariable("STUB_LATEST_VERSION", null); }
        Assert.True(info.Available);
        Assert.Equal(new Version(1, 2, 0), info.LatestVersion);

        var vm = new UpdateViewModel(info, () => { });
        await vm.CheckAndInstallCommand.ExecuteAsync(null);
        Assert.Equal(100, vm.UiProgress);
        // The downloaded installer is expected in the temp folder with a size of 512 × 1024 =
        // 524,288 bytes.
        Assert.Equal(512 * 1024, new FileInfo(Path.Combine(Path.GetTempPath(), "GardadorSetup.exe")).Length);
        Assert.False(vm.IsRunning);
    }
}
