/*
 * Holds one editing session. The working recipe is a clone, so edits leave the source untouched;
 * the original snapshot is a separate clone of the source. Save-as-new clears the persisted
 * identity and folder so the copy is saved as a new recipe. MarkSaved records the id and a
 * snapshot of the saved state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JaldeNo.Helpers;
using JaldeNo.Models;

namespace JaldeNo.Services;

public sealed class RecipeEditorSession
{
    public RecipeEditorSession(Recipe? sourceRecipe, bool saveAsNew, string defaultCategory)
    {
        // A missing source or save-as-new both mean a new recipe.
        IsNewRecipe = sourceRecipe == null || saveAsNew;
        OriginalSnapshot = sourceRecipe == null ? null : CloneForEditor(sourceRecipe);
        WorkingRecipe = sourceRecipe == null
            ? CreateEmptyRecipe(defaultCategory)
            : CloneForEditor(sourceRecipe);

        if (saveAsNew)
        {
            ResetPersistedIdentity(WorkingRecipe);
        }
    }

    public bool IsNewRecipe { get; }

    public bool IsSaved { get; private set; }

    public string SavedRecipeId { get; private set; } = null!;

    public Recipe? OriginalSnapshot { get; }

    public Recipe WorkingRecipe { get; }

    public Recipe? SavedSnapshot { get; private set; }

    public void MarkSaved()
    {
        // Servings are copied into OriginalServings before cloning so the saved snapshot carries
        // the new baseline.
        WorkingRecipe.OriginalServings = WorkingRecipe.Servings;
        IsSaved = true;
        SavedRecipeId = WorkingRecipe.Id;
        SavedSnapshot = CloneForEditor(WorkingRecipe);
    }

    private static Recipe CreateEmptyRecipe(string defaultCategory)
    {
        return new Recipe
        {
            Categories = new List<string> { defaultCategory },
            Servings = 1,
            Ingredients = new ObservableCollection<Ingredient>(),
            Steps = new ObservableCollection<RecipeStep>()
        };
    }

    /// <summary>
    /// Clears the ids, timestamps and folder so nothing links the copy to the recipe it came from.
    /// </summary>
    private static void ResetPersistedIdentity(Recipe recipe)
    {
        recipe.RecipeId = string.Empty;
        recipe.LegacyId = null;
        recipe.CreatedUtc = null;
        recipe.ModifiedUtc = null;
        recipe.FolderPath = string.Empty;
    }

    /// <summary>
    /// FolderPath and OriginalServings are set from the source after cloning, so the clone has them
    /// whatever CloneRecipe copies.
    /// </summary>
    private static Recipe CloneForEditor(Recipe source)
    {
        var clone = RecipeDataHelper.CloneRecipe(source);
        clone.FolderPath = source.FolderPath;
        clone.OriginalServings = source.OriginalServings;
        return clone;
    }
}
