using System.IO;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Lists what the website would silently drop from the recipes shown on it: a cover or step image
/// that is not a file inside the recipe folder (the web catalog removes those) and a step video
/// that is not a web link (the recipe page links only web videos).
/// </summary>
public sealed class RecipePublicationValidationService
{
    private readonly LocalizationService _localization = AppServices.Localization;

    public RecipePublicationValidationResult Validate(IEnumerable<Recipe> recipes)
    {
        var published = recipes.Where(recipe => recipe.ShowOnWeb).ToList();
        var issues = new List<RecipePublicationIssue>();
        foreach (var recipe in published)
        {
            if (IsDroppedImage(recipe, recipe.CoverImage))
                issues.Add(new(recipe, _localization.Format("PublicationCheck.CoverImageDropped", recipe.CoverImage)));

            foreach (var step in recipe.Steps)
            {
                if (IsDroppedImage(recipe, step.Image))
                    issues.Add(new(recipe, _localization.Format("PublicationCheck.StepImageDropped", step.Title, step.Image)));
                if (!string.IsNullOrWhiteSpace(step.Video) && !RecipePathResolver.IsExternalWebUrl(step.Video))
                    issues.Add(new(recipe, _localization.Format("PublicationCheck.StepVideoNotWeb", step.Title, step.Video)));
            }
        }

        return new RecipePublicationValidationResult(issues, published.Count, issues.Select(issue => issue.Recipe).Distinct().Count());
    }

    private static bool IsDroppedImage(Recipe recipe, string reference) =>
        !string.IsNullOrWhiteSpace(reference)
        && !(RecipePathResolver.TryResolveLocalPath(recipe.FolderPath, reference, out var path) && File.Exists(path));
}

/// <summary>
/// The window lists issues as plain text, so ToString reads "recipe title: problem".
/// </summary>
public sealed record RecipePublicationIssue(Recipe Recipe, string Problem)
{
    public override string ToString() => $"{Recipe.Title}: {Problem}";
}

public sealed record RecipePublicationValidationResult(IReadOnlyList<RecipePublicationIssue> Issues, int PublishedRecipeCount, int AffectedRecipeCount)
{
    public bool HasIssues => Issues.Count > 0;
}
