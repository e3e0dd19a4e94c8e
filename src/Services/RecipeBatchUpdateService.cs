using System.IO;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Saves several recipes as one change: when one save fails, the recipes already written in the
/// batch get their previous recipe.json back, so the files still match the unchanged lists of the
/// caller.
/// </summary>
public sealed class RecipeBatchUpdateService(RecipeService recipeService, LocalizationService localization)
{
    /// <summary>
    /// Throws an IOException naming the recipe that failed, with the original error inside.
    /// </summary>
    public Task SaveBatchAsync(IReadOnlyList<Recipe> recipes) => Task.Run(() =>
    {
        var written = new List<(string Path, byte[] Content)>();
        foreach (var recipe in recipes)
        {
            var path = Path.Combine(recipe.FolderPath, "recipe.json");
            try
            {
                var previous = File.ReadAllBytes(path);
                recipeService.SaveRecipe(recipe);
                written.Add((path, previous));
            }
            catch (Exception ex)
            {
                foreach (var (writtenPath, content) in written)
                    File.WriteAllBytes(writtenPath, content);
                throw new IOException(localization.Format("Metadata.BatchSaveFailed", recipe.Title, ex.Message), ex);
            }
        }
    });
}
