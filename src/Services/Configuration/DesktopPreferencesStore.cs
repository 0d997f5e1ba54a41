using System.IO;
using System.Text.Json;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Services.Configuration;

/// <summary>
/// Keeps the settings page's values as JSON in the user's local app-data folder.
/// </summary>
public sealed class DesktopPreferencesStore
{
    public DesktopPreferencesStore(string? filePath = null)
    {
        FilePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriLix", "preferences.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// A missing or unreadable file gives the defaults, so a first start or a damaged file never
    /// blocks the window.
    /// </summary>
    public DesktopPreferences Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(FilePath), JsonOptions.Web) ?? DesktopPreferences.Default
                : DesktopPreferences.Default;
        }
        catch (JsonException)
        {
            return DesktopPreferences.Default;
        }
    }

    public void Save(DesktopPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(preferences, JsonOptions.Web));
    }
}
