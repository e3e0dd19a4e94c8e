using System.IO;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Saves a small change, such as a step timer set in cooking mode, without saving the shown
/// recipe itself: that one may carry runtime state (scaled amounts), so the change is applied to
/// a fresh copy read from the recipe folder.
/// </summary>
public sealed class RecipeQuickUpdateService
{
    private readonly RecipeService _recipes = new();

    /// <summary>
    /// When <paramref name="update"/> throws, nothing is written and the exception reaches the
    /// caller.
    /// </summary>
    public Task SaveUpdatedCopyAsync(Recipe recipe, Action<Recipe> update)
    {
        var path = Path.Combine(recipe.FolderPath, "recipe.json");
        return Task.Run(() =>
        {
            var copy = _recipes.LoadRecipe(path);
            update(copy);
            _recipes.SaveRecipe(copy);
        });
    }
}
