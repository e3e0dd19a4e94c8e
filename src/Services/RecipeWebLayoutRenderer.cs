/*
 * Builds the shared HTML shell for every page by filling placeholders in one template with ordinal
 * Replace calls. Plain-text values such as language, title, server name, class names and language
 * path are HTML-encoded. The logout, languageSeparator and body arguments are inserted unchanged,
 * so callers pass them as ready markup.
 */
using System.Net;

namespace JaldeNo.Services;

internal static class RecipeWebLayoutRenderer
{
    public static string Render(
        string serverName,
        WebText text,
        string title,
        string body,
        string languagePath,
        string languageSeparator,
        string csClass,
        string enClass,
        string logout)
    {
        // Body is inserted after all other placeholders except YEAR, so a literal {{YEAR}} inside
        // it would also be replaced. The path and separator join to form links, e.g. "/recipe/abc"
        // and "?" give "/recipe/abc?lang=cs".
        return """
<!doctype html>
<html lang="{{LANG}}">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
  <meta name="theme-color" content="#b84f1d">
  <title>{{TITLE}} | {{SERVER}}</title>
  <link rel="icon" href="/app-icon.png">
  <link rel="stylesheet" href="/assets/app.css">
  <link rel="stylesheet" href="/assets/ingredients.css">
  <link rel="stylesheet" href="/assets/cooking.css">
  <link rel="stylesheet" href="/assets/auth.css">
  <script src="/assets/app.js" defer></script>
</head>
<body>
  <header>
    <a class="brand" href="/?lang={{LANG}}"><img src="/app-icon.png" alt=""><strong>{{SERVER}}</strong></a>
    <nav>{{LOGOUT}}<a class="{{CS_CLASS}}" href="{{LANG_PATH}}{{LANG_SEPARATOR}}lang=cs">CZ</a><a class="{{EN_CLASS}}" href="{{LANG_PATH}}{{LANG_SEPARATOR}}lang=en">EN</a></nav>
  </header>
  <main>{{BODY}}</main>
  <footer>© {{YEAR}} Lorvivik Software</footer>
</body>
</html>
""".Replace("{{LANG}}", Encode(text.Language), StringComparison.Ordinal)
 .Replace("{{TITLE}}", Encode(title), StringComparison.Ordinal)
 .Replace("{{SERVER}}", Encode(serverName), StringComparison.Ordinal)
 .Replace("{{LOGOUT}}", logout, StringComparison.Ordinal)
 .Replace("{{CS_CLASS}}", Encode(csClass), StringComparison.Ordinal)
 .Replace("{{EN_CLASS}}", Encode(enClass), StringComparison.Ordinal)
 .Replace("{{LANG_PATH}}", Encode(languagePath), StringComparison.Ordinal)
 .Replace("{{LANG_SEPARATOR}}", languageSeparator, StringComparison.Ordinal)
 .Replace("{{BODY}}", body, StringComparison.Ordinal)
 .Replace("{{YEAR}}", DateTime.Now.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing value renders as nothing.
    /// </summary>
    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
