/*
 * Turns the HTML of a recipe page into a Recipe. Regular expressions pull out ingredient
 * paragraphs and direction-step list items, and the whole page goes to the fallback parser given
 * at construction when either list comes up empty. Title, description, author, categories,
 * servings and cover image come from static helpers on WebRecipeImportService. Ingredients and
 * steps are then numbered from 1 in page order, and categories and tags are normalized last.
 */
using System.Text.RegularExpressions;
using JaldeNo.Helpers;
using JaldeNo.Models;

namespace JaldeNo.Services;

internal sealed class VarimeSMozkemRecipeParser
{
    private readonly LocalizationService _localization;
    /// <summary>
    /// Gets the same html and source URI, and its Recipe is returned as is.
    /// </summary>
    private readonly Func<string, Uri, Recipe> _fallbackParser;

    public VarimeSMozkemRecipeParser(LocalizationService localization, Func<string, Uri, Recipe> fallbackParser)
    {
        _localization = localization;
        _fallbackParser = fallbackParser;
    }

    public Recipe Parse(string html, Uri sourceUri)
    {
        // Singleline with the lazy capture lets text span lines and stop at the first closing tag;
        // the class attribute only has to contain ingredient-item-name among other classes.
        // Entries that clean to blank text are dropped.
        var ingredientTexts = Regex
            .Matches(
                html,
                @"<p\b[^>]*class=[""'][^""']*ingredient-item-name[^""']*[""'][^>]*>(?<text>.*?)</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(match => WebRecipeImportService.CleanHtmlText(match.Groups["text"].Value))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        var stepEntries = Regex
            .Matches(
                html,
                @"<li\b[^>]*class=[""'][^""']*direction-step[^""']*[""'][^>]*>(?<text>.*?)</li>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(match => new ImportedStepContent(
                WebRecipeImportService.CleanHtmlText(match.Groups["text"].Value),
                WebRecipeImportService.ExtractFirstImageUrl(
                    match.Groups["text"].Value,
                    sourceUri)))
            .Where(step => !string.IsNullOrWhiteSpace(step.Text))
            .ToList();

        // Both lists are required, so a page with ingredients but no steps goes wholly to the
        // fallback.
        if (ingredientTexts.Count == 0 || stepEntries.Count == 0)
        {
            return _fallbackParser(html, sourceUri);
        }

        var title = WebRecipeImportService.ExtractMetaContent(html, "og:title");
        if (string.IsNullOrWhiteSpace(title))
        {
            title = WebRecipeImportService.ExtractHtmlTitle(html);
        }

        var description = WebRecipeImportService.ExtractMetaContent(html, "description");
        if (string.IsNullOrWhiteSpace(description))
        {
            description = WebRecipeImportService.ExtractMetaContent(html, "og:description");
        }

        var recipe = new Recipe
        {
            Id = RecipeDataHelper.Slugify(title),
            Title = title,
            Description = description,
            Author = WebRecipeImportService.ExtractVarimeSMozkemAuthor(html),
            AuthorEmail = string.Empty,
            Categories = WebRecipeImportService
                .ExtractVarimeSMozkemCategories(html)
                .DefaultIfEmpty(_localization.Get("WebImport.DefaultCategory"))
                .ToList(),
            Tags = ["Vaříme s Mozkem", "import"],
            Servings = WebRecipeImportService.ExtractServings(
                WebRecipeImportService.ExtractVisibleTextLines(html)),
            CoverImage = WebRecipeImportService.ExtractOpenGraphImage(html),
            Ingredients = [],
            Steps = []
        };

        for (var i = 0; i < ingredientTexts.Count; i++)
        {
            // Passes the 1-based position, so the first ingredient gets 1.
            recipe.Ingredients.Add(WebRecipeImportService.ParseIngredient(
                ingredientTexts[i],
                i + 1));
        }

        for (var i = 0; i < stepEntries.Count; i++)
        {
            recipe.Steps.Add(new RecipeStep
            {
                Id = i + 1,
                Title = _localization.Format("Editor.DefaultStep", i + 1),
                TextTemplate = stepEntries[i].Text,
                Image = stepEntries[i].ImageUrl,
                IngredientRefs = []
            });
        }

        // Runs after the fixed tags are set, so they go through the same normalization as
        // extracted values.
        recipe.NormalizeCategories();
        recipe.NormalizeTags();
        return recipe;
    }

    private sealed record ImportedStepContent(string Text, string ImageUrl);
}
