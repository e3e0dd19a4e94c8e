/*
 * Turns a recipe page's HTML into a Recipe by collecting paragraphs whose class contains
 * "product-entry" plus "ingredient" or "instruction" and whose itemprop is recipeIngredient or
 * recipeInstructions. If either list ends up empty, the whole page goes to the injected fallback
 * parser instead. Otherwise the static helpers on WebRecipeImportService supply the title,
 * description, author, categories, tags, servings and cover image. Ingredients and steps are then
 * appended in page order with 1-based numbering, and categories and tags are normalized last.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using JaldeNo.Helpers;
using JaldeNo.Models;

namespace JaldeNo.Services;

internal sealed class PaleoSnadnoRecipeParser
{
    private readonly LocalizationService _localization;
    private readonly Func<string, Uri, Recipe> _fallbackParser;

    public PaleoSnadnoRecipeParser(LocalizationService localization, Func<string, Uri, Recipe> fallbackParser)
    {
        _localization = localization;
        _fallbackParser = fallbackParser;
    }

    public Recipe Parse(string html, Uri sourceUri)
    {
        // The two lookaheads require both the class and the itemprop attribute in either order,
        // and the lazy group with Singleline captures inner HTML across line breaks up to the
        // nearest closing p tag.
        var ingredientLines = Regex.Matches(
                html,
                @"<p\b(?=[^>]*\bclass=[""'][^""']*product-entry[^""']*ingredient[^""']*[""'])(?=[^>]*\bitemprop=[""']recipeIngredient[""'])[^>]*>(?<html>.*?)</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(match => WebRecipeImportService.CleanImportedLine(WebRecipeImportService.CleanHtmlText(match.Groups["html"].Value)))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        var stepLines = Regex.Matches(
                html,
                @"<p\b(?=[^>]*\bclass=[""'][^""']*product-entry[^""']*instruction[^""']*[""'])(?=[^>]*\bitemprop=[""']recipeInstructions[""'])[^>]*>(?<html>.*?)</p>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
            .Select(match => WebRecipeImportService.CleanImportedLine(WebRecipeImportService.CleanHtmlText(match.Groups["html"].Value)))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        // Both lists are required, so a page with ingredients but no matching steps is handed
        // entirely to the fallback parser.
        if (ingredientLines.Count == 0 || stepLines.Count == 0)
        {
            return _fallbackParser(html, sourceUri);
        }

        var title = WebRecipeImportService.ExtractPaleoSnadnoTitle(html);
        if (string.IsNullOrWhiteSpace(title))
        {
            // Without a title the host name becomes the title, and so also the source of the
            // slugified Id.
            title = sourceUri.Host;
        }

        var recipe = new Recipe
        {
            Id = RecipeDataHelper.Slugify(title),
            Title = title,
            Description = WebRecipeImportService.ExtractMetaContent(html, "description"),
            Author = WebRecipeImportService.ExtractPaleoSnadnoAuthor(html),
            AuthorEmail = string.Empty,
            Categories = WebRecipeImportService.ExtractPaleoSnadnoCategories(html).DefaultIfEmpty(_localization.Get("WebImport.DefaultCategory")).ToList(),
            Tags = WebRecipeImportService.ExtractPaleoSnadnoTags(html),
            Servings = WebRecipeImportService.ExtractPaleoSnadnoServings(html),
            CoverImage = WebRecipeImportService.ExtractOpenGraphImage(html),
            Ingredients = new ObservableCollection<Ingredient>(),
            Steps = new ObservableCollection<RecipeStep>()
        };

        for (var index = 0; index < ingredientLines.Count; index++)
        {
            // The second argument is the 1-based position, so the third line gets 3.
            recipe.Ingredients.Add(WebRecipeImportService.ParseIngredient(ingredientLines[index], index + 1));
        }

        var recipeVideo = WebRecipeImportService.ExtractFirstIframeSource(html, sourceUri);
        for (var index = 0; index < stepLines.Count; index++)
        {
            recipe.Steps.Add(new RecipeStep
            {
                Id = index + 1,
                Title = _localization.Format("Editor.DefaultStep", index + 1),
                TextTemplate = stepLines[index],
                Video = index == 0 ? recipeVideo : string.Empty,
                IngredientRefs = []
            });
        }

        // Normalization runs after all fields are filled, so it sees the extracted categories and
        // tags.
        recipe.NormalizeCategories();
        recipe.NormalizeTags();
        return recipe;
    }
}
