/*
 * Keeps one AppSettings object in Current, read once in the constructor and replaced by each
 * successful Save. Load turns a missing file, bad JSON, an I/O error or a refused access into
 * defaults, and every load leaves RecipesFolder set. Save writes indented JSON.
 */
using System.Text.Json;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Reads and writes settings.json in the user's application-data folder.
/// </summary>
public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath;

    public AppSettingsService(string? settingsPath = null)
    {
        // Without a path, the file sits in the roaming application-data folder.
        _settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lorvivik Software", "JaldeNo", "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    public string DefaultRecipesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JaldeNo Recipes");

    public void Save(AppSettings settings)
    {
        // CreateDirectory does nothing when the folder already exists, so the first save also
        // works.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        // Assigned only after the write succeeds, so a failed write leaves the previous settings
        // in Current.
        Current = settings;
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    private AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(_settingsPath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        settings ??= new AppSettings();
        // A blank folder gets the default in memory only; it reaches the file at the next Save.
        if (string.IsNullOrWhiteSpace(settings.RecipesFolder))
            settings.RecipesFolder = DefaultRecipesFolder;
        return settings;
    }
}
