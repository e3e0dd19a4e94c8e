using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeNo.Helpers;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Imports a recipe from a web page. Known sites go to their own parsers; any other page, and a
/// known site's page without its usual markup, is read from its schema.org Recipe in JSON-LD.
/// The static helpers are shared with the site parsers.
/// </summary>
public sealed class WebRecipeImportService
{
    private const RegexOptions HtmlOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly HttpClient SharedHttp = new();
    private static readonly HashSet<string> Units = new(
        ["g", "dkg", "kg", "mg", "ml", "cl", "dl", "l", "ks", "kus", "kusy", "kusů", "lžíce", "lžic", "lžička", "lžičky", "lžiček",
         "hrnek", "hrnky", "hrnku", "hrnků", "špetka", "špetky", "stroužek", "stroužky", "stroužků", "plátek", "plátky", "plátků",
         "balení", "hrst", "svazek", "cup", "cups", "tbsp", "tsp", "oz", "lb"],
        StringComparer.OrdinalIgnoreCase);

    private readonly HttpClient _http;
    private readonly LocalizationService _localization;

    public WebRecipeImportService(HttpClient? http = null, LocalizationService? localization = null)
    {
        _http = http ?? SharedHttp;
        _localization = localization ?? AppServices.Localization;
    }

    /// <summary>
    /// Downloads the page and parses it by its host. Throws with a localized message for a URL that
    /// is not http or https, a failed download, or a page without a recipe.
    /// </summary>
    public async Task<Recipe> ImportAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException(_localization.Get("WebImport.InvalidUrl"));

        using var response = await _http.GetAsync(uri, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(_localization.Format("WebImport.DownloadFailed", uri, (int)response.StatusCode), null, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        var host = uri.Host.ToLowerInvariant();
        var recipe = host.Contains("paleosnadno") ? new PaleoSnadnoRecipeParser(_localization, ParseJsonLd).Parse(html, uri)
            : host.Contains("varimesmozkem") ? new VarimeSMozkemRecipeParser(_localization, ParseJsonLd).Parse(html, uri)
            : ParseJsonLd(html, uri);
        recipe.SourceUrl = uri.AbsoluteUri;
        recipe.SourceType = "web";
        return recipe;
    }

    /// <summary>
    /// The general parser: the first schema.org Recipe found anywhere in the page's JSON-LD blocks
    /// (top level, in an array or in an @graph). Blocks that are not valid JSON are skipped.
    /// </summary>
    private Recipe ParseJsonLd(string html, Uri sourceUri)
    {
        foreach (Match script in Regex.Matches(html, @"<script\b[^>]*type=[""']application/ld\+json[""'][^>]*>(?<json>.*?)</script>", HtmlOptions))
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(script.Groups["json"].Value);
            }
            catch (JsonException)
            {
                continue;
            }

            using (document)
            {
                if (FindRecipe(document.RootElement) is { } node)
                    return BuildRecipe(node, html, sourceUri);
            }
        }

        throw new InvalidDataException(_localization.Get("WebImport.NoRecipe"));
    }

    private Recipe BuildRecipe(JsonElement node, string html, Uri sourceUri)
    {
        IEnumerable<string> Values(string property, string key = "name") =>
            node.TryGetProperty(property, out var value) ? JsonTexts(value, key) : [];

        var title = string.Join(" ", Values("name"));
        if (string.IsNullOrWhiteSpace(title))
            title = sourceUri.Host;

        var recipe = new Recipe
        {
            Id = RecipeDataHelper.Slugify(title),
            Title = title,
            Description = string.Join(" ", Values("description")),
            Author = string.Join(", ", Values("author")),
            Categories = SplitList(Values("recipeCategory")).DefaultIfEmpty(_localization.Get("WebImport.DefaultCategory")).ToList(),
            Tags = SplitList(Values("keywords")),
            Servings = Values("recipeYield").Select(FirstNumber).FirstOrDefault(number => number > 0),
            CoverImage = Values("image", "url").Select(image => ResolveUrl(image, sourceUri)).FirstOrDefault(image => image.Length > 0)
                ?? ExtractOpenGraphImage(html),
            Ingredients = [.. Values("recipeIngredient").Select(CleanImportedLine).Where(line => line.Length > 0).Select((line, index) => ParseIngredient(line, index + 1))],
            Steps = [.. Values("recipeInstructions", "text").Select(CleanImportedLine).Where(line => line.Length > 0).Select((text, index) => new RecipeStep
            {
                Id = index + 1,
                Title = _localization.Format("Editor.DefaultStep", index + 1),
                TextTemplate = text,
                IngredientRefs = []
            })]
        };

        recipe.NormalizeCategories();
        recipe.NormalizeTags();
        return recipe;
    }

    private static JsonElement? FindRecipe(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object when element.TryGetProperty("@type", out var type) && JsonTexts(type, "").Contains("Recipe") => element,
        JsonValueKind.Object => element.EnumerateObject().Select(property => FindRecipe(property.Value)).FirstOrDefault(found => found is not null),
        JsonValueKind.Array => element.EnumerateArray().Select(FindRecipe).FirstOrDefault(found => found is not null),
        _ => null
    };

    /// <summary>
    /// The plain texts of a JSON-LD value: a string split into its lines, a number, the items of an
    /// array or of an itemListElement (a HowToSection), or an object's key property (the name of a
    /// Person, the text of a HowToStep, the url of an ImageObject).
    /// </summary>
    private static IEnumerable<string> JsonTexts(JsonElement value, string key) => value.ValueKind switch
    {
        JsonValueKind.String => Regex.Split(value.GetString()!, @"\r?\n|<br\s*/?>|</p>|</li>", RegexOptions.IgnoreCase)
            .Select(CleanHtmlText).Where(text => text.Length > 0),
        JsonValueKind.Number => [value.GetRawText()],
        JsonValueKind.Array => value.EnumerateArray().SelectMany(item => JsonTexts(item, key)),
        JsonValueKind.Object when value.TryGetProperty("itemListElement", out var items) => JsonTexts(items, key),
        JsonValueKind.Object when value.TryGetProperty(key, out var inner) => JsonTexts(inner, key),
        _ => []
    };

    private static List<string> SplitList(IEnumerable<string> values) =>
        [.. values.SelectMany(value => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))];

    private static int FirstNumber(string? text) =>
        Regex.Match(text ?? string.Empty, "[0-9]+") is { Success: true } match ? int.Parse(match.Value, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// Tags are stripped, entities decoded and whitespace (including non-breaking) collapsed.
    /// </summary>
    internal static string CleanHtmlText(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();

    /// <summary>
    /// Removes a leading bullet or list number ("• ", "- ", "3. ", "3) "). A number needs the dot or
    /// bracket and a space, so an amount such as "1.5 kg" stays.
    /// </summary>
    internal static string CleanImportedLine(string text) =>
        Regex.Replace(text, @"^\s*(?:[-–—•*·▪●]+\s*|[0-9]{1,2}[.)]\s+)", string.Empty).Trim();

    /// <summary>
    /// The content of the first meta tag whose name or property equals name, e.g. "description" or
    /// "og:title"; empty when there is none.
    /// </summary>
    internal static string ExtractMetaContent(string html, string name) =>
        Regex.Matches(html, @"<meta\b[^>]*>", RegexOptions.IgnoreCase)
            .Where(meta => string.Equals(Attribute(meta.Value, "name"), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Attribute(meta.Value, "property"), name, StringComparison.OrdinalIgnoreCase))
            .Select(meta => CleanHtmlText(Attribute(meta.Value, "content")))
            .FirstOrDefault() ?? string.Empty;

    internal static string ExtractHtmlTitle(string html) =>
        CleanHtmlText(Regex.Match(html, @"<title\b[^>]*>(?<text>.*?)</title>", HtmlOptions).Groups["text"].Value);

    internal static string ExtractOpenGraphImage(string html) => ExtractMetaContent(html, "og:image");

    internal static string ExtractFirstIframeSource(string html, Uri baseUri) => FirstSource(html, "iframe", baseUri);

    internal static string ExtractFirstImageUrl(string html, Uri baseUri) => FirstSource(html, "img", baseUri);

    /// <summary>
    /// The page's text split at block elements, without scripts and styles, one cleaned non-empty
    /// line per block.
    /// </summary>
    internal static IReadOnlyList<string> ExtractVisibleTextLines(string html)
    {
        var text = Regex.Replace(html, @"<(script|style|noscript)\b.*?</\1\s*>", " ", HtmlOptions);
        text = Regex.Replace(text, @"<(?:br|/?(?:p|div|li|ul|ol|h[1-6]|tr|td|th|table|section|article|header|footer|dd|dt))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        return [.. text.Split('\n').Select(CleanHtmlText).Where(line => line.Length > 0)];
    }

    /// <summary>
    /// The number before the first servings word, e.g. 4 from "Pro 4 osoby" or "4 porce"; 0 when no
    /// line has one.
    /// </summary>
    internal static int ExtractServings(IEnumerable<string> lines) =>
        lines.Select(line => Regex.Match(line, @"([0-9]+)\s*(?:porc|osob|serving)", RegexOptions.IgnoreCase))
            .Where(match => match.Success)
            .Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .FirstOrDefault();

    /// <summary>
    /// "1,5 kg brambor" gives 1.5, "kg", "brambor"; "1/2 lžičky soli" gives 0.5; a line without a
    /// leading amount keeps amount 0 and all its text as the name. The next word is the unit only
    /// when it is a known one. The id is the slugged name, else "ingredient-{position}".
    /// </summary>
    internal static Ingredient ParseIngredient(string line, int position)
    {
        var match = Regex.Match(line.Trim(), @"^(?:(?<amount>[0-9]+(?:[.,][0-9]+)?)(?:\s*/\s*(?<divisor>[0-9]+))?)?\s*(?<rest>.*)$", RegexOptions.Singleline);
        var amount = match.Groups["amount"].Success ? double.Parse(match.Groups["amount"].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0;
        if (match.Groups["divisor"].Success && int.Parse(match.Groups["divisor"].Value, CultureInfo.InvariantCulture) is > 0 and var divisor)
            amount /= divisor;

        var words = match.Groups["rest"].Value.Split(' ', 2, StringSplitOptions.TrimEntries);
        var unit = match.Groups["amount"].Success && words.Length == 2 && Units.Contains(words[0]) ? words[0] : string.Empty;
        var name = unit.Length > 0 ? words[1] : match.Groups["rest"].Value.Trim();
        var id = RecipeDataHelper.Slugify(name);
        return new Ingredient
        {
            Id = id.Length > 0 ? id : $"ingredient-{position}",
            Amount = amount,
            Unit = unit,
            Name = name
        };
    }

    /// <summary>
    /// The microdata name, else og:title.
    /// </summary>
    internal static string ExtractPaleoSnadnoTitle(string html) =>
        ItemPropValues(html, "name").FirstOrDefault() ?? ExtractMetaContent(html, "og:title");

    internal static string ExtractPaleoSnadnoAuthor(string html) => ItemPropValues(html, "author").FirstOrDefault() ?? string.Empty;

    internal static IEnumerable<string> ExtractPaleoSnadnoCategories(string html) => SplitList(ItemPropValues(html, "recipeCategory"));

    internal static List<string> ExtractPaleoSnadnoTags(string html) => SplitList(ItemPropValues(html, "keywords"));

    internal static int ExtractPaleoSnadnoServings(string html) => FirstNumber(ItemPropValues(html, "recipeYield").FirstOrDefault());

    internal static string ExtractVarimeSMozkemAuthor(string html) => ExtractMetaContent(html, "author");

    /// <summary>
    /// The texts of the links whose rel contains "category" (e.g. rel="category tag").
    /// </summary>
    internal static IEnumerable<string> ExtractVarimeSMozkemCategories(string html) =>
        Regex.Matches(html, @"<a\b(?<attributes>[^>]*)>(?<text>.*?)</a>", HtmlOptions)
            .Where(link => Attribute(link.Groups["attributes"].Value, "rel").Contains("category", StringComparison.OrdinalIgnoreCase))
            .Select(link => CleanHtmlText(link.Groups["text"].Value))
            .Where(text => text.Length > 0)
            .Distinct();

    /// <summary>
    /// The non-empty values of the elements with exactly this itemprop: the content attribute when
    /// the element has one (meta), else the element's text.
    /// </summary>
    private static IEnumerable<string> ItemPropValues(string html, string itemProp) =>
        Regex.Matches(html, $@"<(?<tag>\w+)(?<attributes>\s[^>]*\bitemprop=[""']{itemProp}[""'][^>]*)>(?:(?<text>.*?)</\k<tag>\s*>)?", HtmlOptions)
            .Select(element => Regex.IsMatch(element.Groups["attributes"].Value, @"(?<![\w-])content\s*=", RegexOptions.IgnoreCase)
                ? CleanHtmlText(Attribute(element.Groups["attributes"].Value, "content"))
                : CleanHtmlText(element.Groups["text"].Value))
            .Where(text => text.Length > 0);

    private static string FirstSource(string html, string tag, Uri baseUri) =>
        Regex.Matches(html, $@"<{tag}\b[^>]*>", RegexOptions.IgnoreCase)
            .Select(element => ResolveUrl(Attribute(element.Value, "src"), baseUri))
            .FirstOrDefault(url => url.Length > 0) ?? string.Empty;

    private static string ResolveUrl(string url, Uri baseUri) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(baseUri, url.Trim(), out var resolved) ? resolved.AbsoluteUri : string.Empty;

    /// <summary>
    /// The decoded value of an attribute in a tag, quoted or not; empty when it is missing.
    /// </summary>
    private static string Attribute(string tag, string name) =>
        WebUtility.HtmlDecode(Regex.Match(tag, $@"(?<![\w-]){name}\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s""'>]+))", RegexOptions.IgnoreCase).Groups["value"].Value);
}
