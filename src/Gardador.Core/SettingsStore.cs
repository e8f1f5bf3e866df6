/*
 * Keeps app settings and the saved session in one JSON file under the user's application data
 * folder. Callers change properties of SettingsStore.Current and call Save to write them back.
 * Read and write errors are swallowed: a missing or unreadable file gives default settings, and a
 * failed save is silent.
 */
using System.Text.Json;

namespace Gardador.Core;

/// <summary>Настройки и сохранённая сессия (файл профиля рядом с черновиками).</summary>
public sealed class AppSettings
{
    public string? ApiBaseUrl { get; set; }
    public string? Token { get; set; }
    public string? Role { get; set; }
    public string? Username { get; set; }
    public string? Theme { get; set; }
    public string? FontFamily { get; set; }
    /// <summary>
    /// Stays 1.0 when the file lacks the key, a value SettingsViewModel finds in its scale list.
    /// </summary>
    public double UiScale { get; set; } = 1.0;
    public string? DefaultLocationId { get; set; }
}

/// <summary>
/// Settings are loaded once, when the class is first used; Save rewrites the whole file.
/// </summary>
public static class SettingsStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GardadorAvalonia");
    /// <summary>
    /// This field is named File, so the System.IO.File class must be written in full inside this
    /// class.
    /// </summary>
    private static readonly string File = Path.Combine(Dir, "settings.json");

    public static AppSettings Current { get; } = Load();

    private static AppSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(File)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save()
    {
        try
        {
            // SpecialFolderOption.Create only creates the application data folder itself, so the
            // GardadorAvalonia subfolder is created here.
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Current,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
