using System.Globalization;
using System.Text.Json;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Czech and English texts from the string tables shipped in the Localization folder. A key
/// missing from the current language falls back to English, then to the key itself.
/// </summary>
public sealed class LocalizationService
{
    private const string FallbackLanguageCode = "en";
    private static readonly LanguageOption[] Languages =
    [
        new LanguageOption { Code = "cs", DisplayName = "Čeština" },
        new LanguageOption { Code = "en", DisplayName = "English" }
    ];

    private readonly Dictionary<string, Dictionary<string, string>> _tables = [];

    public LocalizationService(string? folder = null)
    {
        folder ??= Path.Combine(AppContext.BaseDirectory, "Localization");
        foreach (var language in Languages)
        {
            var path = Path.Combine(folder, language.Code + ".json");
            _tables[language.Code] = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
        }

        SetLanguage(null);
    }

    public string CurrentLanguageCode { get; private set; } = FallbackLanguageCode;

    /// <summary>
    /// Sets the language from AppSettings.PreferredLanguage. Null or an unknown code means the
    /// system's UI language when it is Czech, else English.
    /// </summary>
    public void SetLanguage(string? languageCode)
    {
        var code = (languageCode ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).ToLowerInvariant();
        CurrentLanguageCode = _tables.ContainsKey(code) ? code : FallbackLanguageCode;
    }

    public IEnumerable<LanguageOption> GetLanguageOptions() => Languages;

    /// <summary>
    /// Every text of the current language, with English filling the keys it lacks.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetAll()
    {
        var texts = new Dictionary<string, string>(_tables[FallbackLanguageCode]);
        foreach (var (key, value) in _tables[CurrentLanguageCode])
            texts[key] = value;
        return texts;
    }

    public string Get(string key) => GetInLanguage(CurrentLanguageCode, key);

    public string GetInLanguage(string languageCode, string key)
    {
        if (_tables.TryGetValue(languageCode, out var table) && table.TryGetValue(key, out var text))
            return text;
        return _tables[FallbackLanguageCode].GetValueOrDefault(key, key);
    }

    public string Format(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
