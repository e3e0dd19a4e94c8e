/*
 * Serves recipes marked for web display: it lists them with search, category and favorite filters,
 * finds one by a key, and maps media ids to local files. Every public call reloads all recipes
 * from the folder through RecipeService, so results follow the disk at call time and nothing is
 * cached. Cover and step image references that do not resolve to an existing local file are
 * blanked before entries are returned. Each entry's key is a hash of its folder path, so the same
 * folder keeps the same key across calls.
 */
using JaldeNo.Helpers;
using JaldeNo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JaldeNo.Services;

public sealed class RecipeWebCatalogService
{
    private readonly RecipeService _recipeService;
    private readonly string _recipesFolder;

    public RecipeWebCatalogService(string recipesFolder, LocalizationService localization)
    {
        _recipesFolder = recipesFolder;
        _recipeService = new RecipeService(localization);
    }

    /// <summary>
    /// A blank search or category turns that filter off. The search matches a substring of the
    /// title, the description or any tag, and a category must equal one of the recipe's categories,
    /// both ignoring case under the current culture. For example, "egg" matches "Eggplant".
    /// Favorites come first, then recipes ordered by title.
    /// </summary>
    public IReadOnlyList<WebRecipeEntry> Browse(string? search, string? category, bool favoritesOnly = false)
    {
        var normalizedSearch = search?.Trim() ?? string.Empty;
        var normalizedCategory = category?.Trim() ?? string.Empty;

        return [.. LoadEntries()
            .Where(entry => string.IsNullOrWhiteSpace(normalizedSearch)
                || entry.Recipe.Title.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase)
                || entry.Recipe.Description.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase)
                || entry.Recipe.Tags.Any(tag => tag.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase)))
            .Where(entry => string.IsNullOrWhiteSpace(normalizedCategory)
                || entry.Recipe.Categories.Any(value => string.Equals(value, normalizedCategory, StringComparison.CurrentCultureIgnoreCase)))
            .Where(entry => !favoritesOnly || entry.Recipe.IsFavorite)
            .OrderByDescending(entry => entry.Recipe.IsFavorite)
            .ThenBy(entry => entry.Recipe.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Collects categories across visible recipes only, dropping blanks and case-insensitive
    /// duplicates.
    /// </summary>
    public IReadOnlyList<string> Categories()
    {
        return [.. LoadEntries()
            .SelectMany(entry => entry.Recipe.Categories)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Compares ordinally, so the key must be the lowercase hex that CreateKey produces. Returns
    /// null when nothing matches.
    /// </summary>
    public WebRecipeEntry? Find(string key)
    {
        return LoadEntries().FirstOrDefault(entry => string.Equals(entry.Key, key, StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts "cover", "step-{id}-image" and "step-{id}-video"; any other id gives null.
    /// PrepareForWeb has already blanked missing images, but videos are not prepared, so the file
    /// check here is what catches a missing video.
    /// </summary>
    public string? ResolveMedia(WebRecipeEntry entry, string mediaId)
    {
        var reference = mediaId switch
        {
            "cover" => entry.Recipe.CoverImage,
            _ when mediaId.StartsWith("step-", StringComparison.Ordinal) && mediaId.EndsWith("-image", StringComparison.Ordinal)
                => FindStepReference(entry.Recipe, mediaId, "-image", step => step.Image),
            _ when mediaId.StartsWith("step-", StringComparison.Ordinal) && mediaId.EndsWith("-video", StringComparison.Ordinal)
                => FindStepReference(entry.Recipe, mediaId, "-video", step => step.Video),
            _ => string.Empty
        };

        // Also returns null for external web URLs, because only local files are resolved to a
        // path.
        return string.IsNullOrWhiteSpace(reference)
            || RecipePathResolver.IsExternalWebUrl(reference)
            || !RecipePathResolver.TryResolveLocalPath(entry.Recipe.FolderPath, reference, out var path)
            || !File.Exists(path)
                ? null
                : path;
    }

    private IReadOnlyList<WebRecipeEntry> LoadEntries()
    {
        return [.. _recipeService.LoadAllRecipes(_recipesFolder).Recipes
            .Where(recipe => recipe.ShowOnWeb)
            .Select(PrepareForWeb)
            .Select(recipe => new WebRecipeEntry(CreateKey(recipe.FolderPath), recipe))];
    }

    /// <summary>
    /// Changes the loaded recipe in place, leaving step videos as they are.
    /// </summary>
    private static Recipe PrepareForWeb(Recipe recipe)
    {
        if (!IsAvailableLocalFile(recipe.FolderPath, recipe.CoverImage))
        {
            recipe.CoverImage = string.Empty;
        }

        foreach (var step in recipe.Steps)
        {
            if (!IsAvailableLocalFile(recipe.FolderPath, step.Image))
            {
                step.Image = string.Empty;
            }
        }

        return recipe;
    }

    private static bool IsAvailableLocalFile(string recipeFolder, string? reference)
    {
        return !string.IsNullOrWhiteSpace(reference)
            && RecipePathResolver.TryResolveLocalPath(recipeFolder, reference, out var path)
            && File.Exists(path);
    }

    private static string FindStepReference(Recipe recipe, string mediaId, string suffix, Func<RecipeStep, string> selector)
    {
        // Cuts off "step-" (5 characters) and the suffix; "step-3-video" gives "3". Non-numeric
        // text, or an id like "step-video" where prefix and suffix overlap, yields empty.
        if (mediaId.Length < 5 + suffix.Length || !int.TryParse(mediaId[5..^suffix.Length], out var id))
        {
            return string.Empty;
        }

        // A step id that matches no step falls back to a new RecipeStep, so the selector reads its
        // default value instead of failing.
        return selector(recipe.Steps.FirstOrDefault(step => step.Id == id) ?? new RecipeStep());
    }

    /// <summary>
    /// Takes the full path, removes a trailing separator and uppercases it, so "C:\Recipes\Soup\"
    /// and "c:\recipes\soup" give the same key. It then hashes the UTF-8 bytes with SHA-256 and
    /// keeps the first 12 bytes as 24 lowercase hex characters.
    /// </summary>
    private static string CreateKey(string folderPath)
    {
        var normalized = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)).AsSpan(0, 12)).ToLowerInvariant();
    }
}
