namespace JaldeNo.Services;

/// <summary>
/// The services the whole program shares.
/// </summary>
public static class AppServices
{
    public static LocalizationService Localization { get; } = new();
    public static AppSettingsService Settings { get; } = new();
    public static RecipeWebServerService WebServer { get; } = new(Settings, Localization);
}
