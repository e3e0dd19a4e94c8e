namespace JaldeNo.Services;

/// <summary>
/// Reported before each recipe is repaired, and once more with an empty title when all are done.
/// </summary>
public sealed record RecipeMediaRepairProgress(int CompletedRecipes, int TotalRecipes, string RecipeTitle);

/// <summary>
/// A recipe whose media could not be repaired; its references were left as they were.
/// </summary>
public sealed record RecipeMediaRepairError(string RecipeTitle, string Message);
