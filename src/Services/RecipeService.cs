using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Reads and writes recipes, each stored as recipe.json in its own folder under the recipes
/// folder. The previous version of a saved file is kept beside it as recipe.json.bak.
/// </summary>
public sealed partial class RecipeService
{
    private const string RecipeFileName = "recipe.json";
    private const string BackupFileName = "recipe.json.bak";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly LocalizationService _localization;

    public RecipeService(LocalizationService? localization = null)
    {
        _localization = localization ?? AppServices.Localization;
    }

    /// <summary>
    /// Loads every sub-folder that holds a recipe.json. Folders whose names start with '.' are
    /// skipped: they are staging folders of a save in progress.
    /// </summary>
    public RecipeLoadResult LoadAllRecipes(string recipesFolder)
    {
        var result = new RecipeLoadResult();
        if (!Directory.Exists(recipesFolder))
            return result;

        foreach (var folder in Directory.EnumerateDirectories(recipesFolder).Order(StringComparer.OrdinalIgnoreCase))
        {
            var path = Path.Combine(folder, RecipeFileName);
            if (Path.GetFileName(folder).StartsWith('.') || !File.Exists(path))
                continue;

            Recipe recipe;
            try
            {
                recipe = LoadRecipe(path);
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                try
                {
                    recipe = LoadRecipe(Path.Combine(folder, BackupFileName));
                    result.Recoveries.Add(new RecipeLoadError(path, _localization.Format("RecipeLoad.RecoveredFromBackup", ex.Message)));
                }
                catch (Exception backupException) when (IsReadFailure(backupException))
                {
                    result.Errors.Add(new RecipeLoadError(path, _localization.Format("RecipeLoad.ReadFailed", ex.Message)));
                    continue;
                }
            }

            CheckMedia(recipe, result);
            result.Recipes.Add(recipe);
        }

        return result;
    }

    /// <summary>
    /// Reads one recipe.json and prepares the runtime state: folder, runtime baselines, normalized
    /// categories and tags, and each step's rendered text. Unreadable JSON throws.
    /// </summary>
    public Recipe LoadRecipe(string recipeJsonPath)
    {
        var recipe = JsonSerializer.Deserialize<Recipe>(File.ReadAllText(recipeJsonPath), JsonOptions)
            ?? throw new InvalidDataException(recipeJsonPath);
        recipe.FolderPath = Path.GetDirectoryName(Path.GetFullPath(recipeJsonPath))!;

        // An older file keeps its slug in "id"; it moves to Slug and the old key is dropped on the
        // next save.
        if (string.IsNullOrWhiteSpace(recipe.Slug) && !string.IsNullOrWhiteSpace(recipe.LegacyId))
        {
            recipe.Slug = recipe.LegacyId;
            recipe.LegacyId = null;
        }

        recipe.NormalizeCategories();
        recipe.NormalizeTags();
        recipe.OriginalServings = recipe.Servings;
        foreach (var ingredient in recipe.Ingredients)
            ingredient.OriginalAmount = ingredient.Amount;

        foreach (var step in recipe.Steps)
            step.RenderedText = RenderStepText(recipe, step);

        return recipe;
    }

    /// <summary>
    /// Writes FolderPath/recipe.json through a temporary file, so a failed write never leaves half
    /// a file, and keeps the previous file as the backup.
    /// </summary>
    public void SaveRecipe(Recipe recipe)
    {
        recipe.SchemaVersion = Recipe.CurrentSchemaVersion;
        if (string.IsNullOrWhiteSpace(recipe.RecipeId))
            recipe.RecipeId = Guid.NewGuid().ToString("N");
        recipe.CreatedUtc ??= DateTimeOffset.UtcNow;
        recipe.ModifiedUtc = DateTimeOffset.UtcNow;

        Directory.CreateDirectory(recipe.FolderPath);
        var path = Path.Combine(recipe.FolderPath, RecipeFileName);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(recipe, JsonOptions));
        if (File.Exists(path))
            File.Replace(temporaryPath, path, Path.Combine(recipe.FolderPath, BackupFileName));
        else
            File.Move(temporaryPath, path);
    }

    private static bool IsReadFailure(Exception ex) =>
        ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException;

    /// <summary>
    /// Replaces each {key} with the formatted line of the ingredient the step's reference for that
    /// key names; a placeholder without one stays as written.
    /// </summary>
    private static string RenderStepText(Recipe recipe, RecipeStep step)
    {
        return PlaceholderRegex().Replace(step.TextTemplate ?? string.Empty, match =>
        {
            var key = match.Groups[1].Value.Trim();
            var reference = step.IngredientRefs.FirstOrDefault(x => string.Equals(x.Key?.Trim(), key, StringComparison.OrdinalIgnoreCase));
            var ingredient = recipe.Ingredients.FirstOrDefault(x => string.Equals(x.Id, reference?.IngredientId?.Trim(), StringComparison.OrdinalIgnoreCase));
            return ingredient?.DisplayText ?? match.Value;
        });
    }

    /// <summary>
    /// A missing local file is a warning. A web image, an absolute path or a path outside the
    /// recipe folder is a repair issue, since the media repair can bring it into the folder; a web
    /// video is valid as it is.
    /// </summary>
    private void CheckMedia(Recipe recipe, RecipeLoadResult result)
    {
        CheckReference(recipe, null, RecipeMediaField.CoverImage, recipe.CoverImage, result);
        foreach (var step in recipe.Steps)
        {
            CheckReference(recipe, step, RecipeMediaField.StepImage, step.Image, result);
            if (!RecipePathResolver.IsExternalWebUrl(step.Video))
                CheckReference(recipe, step, RecipeMediaField.StepVideo, step.Video, result);
        }
    }

    private void CheckReference(Recipe recipe, RecipeStep? step, RecipeMediaField field, string reference, RecipeLoadResult result)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return;

        if (!RecipePathResolver.TryResolveLocalPath(recipe.FolderPath, reference, out var path))
            result.MediaRepairIssues.Add(new RecipeMediaRepairIssue(recipe, step!, field, reference));
        else if (!File.Exists(path))
            result.Warnings.Add(new RecipeLoadError(Path.Combine(recipe.FolderPath, RecipeFileName), _localization.Format("RecipeLoad.MediaMissing", reference)));
    }

    [GeneratedRegex(@"\{([^\{\}]+)\}")]
    private static partial Regex PlaceholderRegex();
}
