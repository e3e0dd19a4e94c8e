/*
 * Collects the outcome of loading recipes: the recipes that loaded, separate lists of errors,
 * recoveries and warnings as path and message pairs, and step media references needing repair.
 * Each Has flag is true when its list is non-empty.
 */
using System.Collections.Generic;
using JaldeNo.Models;

namespace JaldeNo.Services;

public class RecipeLoadError
{
    public RecipeLoadError(string path, string message)
    {
        Path = path;
        Message = message;
    }

    public string Path { get; }
    public string Message { get; }
}

public class RecipeLoadResult
{
    public List<Recipe> Recipes { get; } = [];
    public List<RecipeLoadError> Errors { get; } = [];
    public List<RecipeLoadError> Recoveries { get; } = [];
    public List<RecipeLoadError> Warnings { get; } = [];
    public List<RecipeMediaRepairIssue> MediaRepairIssues { get; } = [];
    public bool HasErrors => Errors.Count > 0;
    public bool HasRecoveries => Recoveries.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;
    public bool HasMediaRepairIssues => MediaRepairIssues.Count > 0;
}

public sealed class RecipeMediaRepairIssue
{
    /// <summary>
    /// Identifies one step's media field and the reference it held, along with the recipe it
    /// belongs to.
    /// </summary>
    public RecipeMediaRepairIssue(Recipe recipe, RecipeStep step, RecipeMediaField field, string reference)
    {
        Recipe = recipe;
        Step = step;
        Field = field;
        Reference = reference;
    }

    public Recipe Recipe { get; }
    public RecipeStep Step { get; }
    public RecipeMediaField Field { get; }
    public string Reference { get; }
}
