/*
 * Feeds the settings window: the constructor copies SettingsStore.Current into bindable
 * properties, mapping the theme string to an index, the font to an entry of the installed system
 * fonts and the scale to an index into Scales. When logged in, the buyer's locations load in the
 * background and the saved one is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>Окно «Настройки»: значения из SettingsStore.Current; сохраняет SettingsWindow.OnSave.</summary>
public partial class SettingsViewModel : ViewModelBase
{
    public const string DefaultFontChoice = "По умолчанию";
    private static readonly double[] Scales = { 0.9, 1.0, 1.1, 1.25, 1.5 };

    public string[] ThemeOptions { get; } = { "Светлая", "Тёмная" };
    public List<string> FontChoices { get; }
    /// <summary>
    /// Labels follow Scales index by index, e.g. 1.25 shows as 125%, so ScaleIndex chooses both the
    /// label and the factor.
    /// </summary>
    public string[] ScaleChoices { get; } = Scales.Select(s => $"{s * 100:0}%").ToArray();
    public ObservableCollection<BuyerLocationDto> DefaultLocations { get; } = new();

    [ObservableProperty] private string? _apiBaseUrl;
    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private string? _selectedFont;
    [ObservableProperty] private int _scaleIndex;
    [ObservableProperty] private BuyerLocationDto? _selectedLocation;

    /// <summary>Factor of the chosen scale; 1.0 = 100%.</summary>
    public double SelectedScale => ScaleIndex >= 0 && ScaleIndex < Scales.Length ? Scales[ScaleIndex] : 1.0;

    public SettingsViewModel()
    {
        var s = SettingsStore.Current;
        ApiBaseUrl = s.ApiBaseUrl;
        // Only the exact string "Dark" selects index 1; null or any other value gives 0, the light
        // theme.
        ThemeIndex = s.Theme == "Dark" ? 1 : 0;
        FontChoices = new List<string> { DefaultFontChoice };
        FontChoices.AddRange(FontManager.Current.SystemFonts.Select(f => f.Name).Distinct().OrderBy(n => n));
        // A saved font that is not installed, or no saved font, falls back to the default choice.
        SelectedFont = FontChoices.Contains(s.FontFamily ?? "") ? s.FontFamily : DefaultFontChoice;
        // The saved scale must equal a Scales entry exactly; a saved 1.2, for example, is not
        // found and selects 1.0 at index 1.
        ScaleIndex = Array.IndexOf(Scales, s.UiScale) is var i and >= 0 ? i : Array.IndexOf(Scales, 1.0);
        if (Session.Current.IsAuthenticated) _ = LoadLocationsAsync(s.DefaultLocationId);
    }

    private async Task LoadLocationsAsync(string? savedId)
    {
        try
        {
            var api = new ApiClient();
            api.SetToken(Session.Current.Token);
            foreach (var l in await api.GetBuyerLocationsAsync()) DefaultLocations.Add(l);
            // No saved id, or one not among the returned locations, leaves SelectedLocation null.
            SelectedLocation = DefaultLocations.FirstOrDefault(l => l.BuyerLocationId == savedId);
        }
        catch { }
    }
}
