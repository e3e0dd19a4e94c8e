using JaldeNo.Models;
using Microsoft.AspNetCore.Http;

namespace JaldeNo.Services;

public enum WebServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}

/// <summary>
/// What the local web server is doing, for the settings window. Address is the one reported to
/// the user; the server itself listens on every interface.
/// </summary>
public sealed record WebServerStatus(WebServerState State, string Address, int Port, string Message)
{
    public static WebServerStatus Stopped { get; } = new(WebServerState.Stopped, string.Empty, 0, string.Empty);

    public string Url => State == WebServerState.Running ? $"http://{Address}:{Port}/" : string.Empty;
}

/// <summary>
/// A recipe on the website; Key stands in for the folder path in every URL.
/// </summary>
public sealed record WebRecipeEntry(string Key, Recipe Recipe);

/// <summary>
/// The web texts of one language, so each visitor gets the language they chose, not the app's.
/// </summary>
public sealed class WebText(string language, LocalizationService localization)
{
    public string Language { get; } = language;

    public string Get(string key) => localization.GetInLanguage(Language, key);
}

public sealed class WebTextProvider
{
    private readonly LocalizationService _localization = AppServices.Localization;

    /// <summary>
    /// The pages put the chosen language in the lang query value; any other value falls back to
    /// the given language.
    /// </summary>
    public WebText ForRequest(HttpRequest request, string fallbackLanguageCode)
    {
        var language = (string?)request.Query["lang"];
        return new WebText(language is "cs" or "en" ? language : fallbackLanguageCode, _localization);
    }
}
