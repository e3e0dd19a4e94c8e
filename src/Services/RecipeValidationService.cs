/*
 * Checks a recipe for missing or malformed data and returns localized problems, each paired with a
 * hint for fixing it. Validate can first fill in generated values in place. It then runs the
 * basic, ingredient and step checks in that order, so issues come back grouped that way. Step
 * checks match the {placeholder} names in a step's text against the step's ingredient references
 * in both directions, ignoring case and surrounding whitespace. ValidateStep applies the same
 * reference rules to one step but returns bare messages without fix hints, using its own
 * localization keys.
 */
using JaldeNo.Helpers;
using JaldeNo.Models;
using System.Text.RegularExpressions;

namespace JaldeNo.Services;

public sealed class RecipeValidationService
{
    private readonly LocalizationService _localization;

    /// <summary>
    /// Uses the shared application localization when no service is passed in.
    /// </summary>
    public RecipeValidationService(LocalizationService? localization = null)
    {
        _localization = localization ?? AppServices.Localization;
    }

    /// <summary>
    /// Throws on a null recipe and returns an empty list when nothing is wrong. With
    /// normalizeGeneratedValues set, the recipe is changed before any check runs.
    /// </summary>
    public IReadOnlyList<RecipeValidationIssue> Validate(Recipe recipe, bool normalizeGeneratedValues = false)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        if (normalizeGeneratedValues)
        {
            // Normalizing first means an id filled in here is checked as present rather than
            // reported as MissingId.
            NormalizeGeneratedValues(recipe);
        }

        var issues = new List<RecipeValidationIssue>();
        ValidateBasics(recipe, issues);
        ValidateIngredients(recipe, issues);
        ValidateSteps(recipe, issues);
        return issues;
    }

    /// <summary>
    /// Returns an empty list for a null step. It first reports each placeholder that has no
    /// reference, then problems with each reference, so one reference can add several messages.
    /// </summary>
    public IReadOnlyList<string> ValidateStep(Recipe recipe, RecipeStep? step)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        if (step is null)
        {
            return [];
        }

        var messages = new List<string>();
        // Placeholders arrive trimmed and unique ignoring case, so "{salt} ... {SALT}" counts
        // once.
        var placeholders = GetPlaceholders(step.TextTemplate);

        foreach (var placeholder in placeholders)
        {
            // Reference keys are trimmed before the comparison, so a key " Salt " satisfies the
            // placeholder {salt}.
            var hasReference = step.IngredientRefs.Any(reference => string.Equals(reference.Key?.Trim(), placeholder, StringComparison.OrdinalIgnoreCase));
            if (!hasReference)
            {
                messages.Add(_localization.Format("Editor.Validation.PlaceholderMissingRef", placeholder));
            }
        }

        foreach (var reference in step.IngredientRefs)
        {
            // Null keys and ingredient ids become empty strings, so the checks below never see
            // null.
            var key = reference.Key?.Trim() ?? string.Empty;
            var ingredientId = reference.IngredientId?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(key))
            {
                // A blank key does not stop processing, so the same reference is still checked for
                // its ingredient id.
                messages.Add(_localization.Get("Editor.Validation.RefMissingKey"));
            }

            if (string.IsNullOrWhiteSpace(ingredientId))
            {
                messages.Add(_localization.Format("Editor.Validation.RefMissingIngredientId", key));
                // Without an ingredient id there is nothing to look up. Skipping the rest also
                // avoids reporting one reference twice.
                continue;
            }

            // The reference id is trimmed but each ingredient's Id is compared as stored, ignoring
            // case.
            if (!recipe.Ingredients.Any(ingredient => string.Equals(ingredient.Id, ingredientId, StringComparison.OrdinalIgnoreCase)))
            {
                messages.Add(_localization.Format("Editor.Validation.RefInvalidIngredientId", key, ingredientId));
            }

            // Blank keys are excluded because they were already reported above.
            if (!string.IsNullOrWhiteSpace(key) && !placeholders.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                messages.Add(_localization.Format("Editor.Validation.RefUnused", key));
            }
        }

        return messages;
    }

    /// <summary>
    /// Fills blank recipe and ingredient ids, copies Amount into OriginalAmount for every
    /// ingredient, renumbers steps from 1 and empties each step's RenderedText.
    /// </summary>
    private static void NormalizeGeneratedValues(Recipe recipe)
    {
        if (string.IsNullOrWhiteSpace(recipe.Id))
        {
            recipe.Id = RecipeDataHelper.Slugify(recipe.Title);
        }

        for (var index = 0; index < recipe.Ingredients.Count; index++)
        {
            var ingredient = recipe.Ingredients[index];
            if (string.IsNullOrWhiteSpace(ingredient.Id))
            {
                ingredient.Id = RecipeDataHelper.Slugify(ingredient.Name);
            }

            // Used when the slug of the name is still blank. For example, the third ingredient
            // with a blank name gets "ingredient-3".
            if (string.IsNullOrWhiteSpace(ingredient.Id))
            {
                ingredient.Id = $"ingredient-{index + 1}";
            }

            // Applies to every ingredient, including those whose id was already set.
            ingredient.OriginalAmount = ingredient.Amount;
        }

        // Runs only after the loop has given every ingredient a non-blank id.
        RecipeDataHelper.EnsureUniqueIngredientIds(recipe.Ingredients);

        for (var index = 0; index < recipe.Steps.Count; index++)
        {
            // Step ids become 1-based positions, which is the number media ids such as
            // "step-3-image" carry.
            recipe.Steps[index].Id = index + 1;
            recipe.Steps[index].RenderedText = string.Empty;
        }
    }

    /// <summary>
    /// Each failed rule adds one issue through Add, whose key suffix selects both the message and
    /// the fix text.
    /// </summary>
    private void ValidateBasics(Recipe recipe, ICollection<RecipeValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(recipe.Title))
        {
            Add(issues, "MissingTitle");
        }

        // A present id may be at most 100 characters and must start with a letter or digit,
        // followed only by letters, digits, "_" or "-". For example, "pasta_bake-2" passes, while
        // "-pasta" or "pasta bake" yields InvalidId.
        if (string.IsNullOrWhiteSpace(recipe.Id))
        {
            Add(issues, "MissingId");
        }
        else if (recipe.Id.Length > 100 || !Regex.IsMatch(recipe.Id, "^[a-zA-Z0-9][a-zA-Z0-9_-]*$"))
        {
            Add(issues, "InvalidId");
        }

        // Zero servings counts as invalid, just like a negative number.
        if (recipe.Servings <= 0)
        {
            Add(issues, "InvalidServings");
        }

        if (recipe.Ingredients.Count == 0)
        {
            Add(issues, "NoIngredients");
        }

        if (recipe.Steps.Count == 0)
        {
            Add(issues, "NoSteps");
        }
    }

    /// <summary>
    /// Labels use the 1-based position, and one ingredient can produce both a name issue and an
    /// amount issue.
    /// </summary>
    private void ValidateIngredients(Recipe recipe, ICollection<RecipeValidationIssue> issues)
    {
        for (var index = 0; index < recipe.Ingredients.Count; index++)
        {
            var ingredient = recipe.Ingredients[index];
            var label = _localization.Format("Editor.Validation.IngredientLabel", index + 1);

            if (string.IsNullOrWhiteSpace(ingredient.Name))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.MissingIngredientName", label),
                    _localization.Get("Editor.Validation.MissingIngredientNameFix")));
            }

            // An amount of exactly zero is rejected along with negative amounts.
            if (ingredient.Amount <= 0)
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.InvalidAmount", label),
                    _localization.Get("Editor.Validation.InvalidAmountFix")));
            }
        }
    }

    /// <summary>
    /// Builds a label for every step from its number and title. An untitled step falls back to a
    /// localized "Untitled" name, so the step stays identifiable in later messages.
    /// </summary>
    private void ValidateSteps(Recipe recipe, ICollection<RecipeValidationIssue> issues)
    {
        for (var index = 0; index < recipe.Steps.Count; index++)
        {
            var step = recipe.Steps[index];
            var stepName = string.IsNullOrWhiteSpace(step.Title) ? _localization.Format("Editor.Validation.Untitled", index + 1) : step.Title.Trim();
            var label = _localization.Format("Editor.Validation.StepLabel", index + 1, stepName);

            // This message uses only the step number, since there is no title to show.
            if (string.IsNullOrWhiteSpace(step.Title))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.MissingStepName", index + 1),
                    _localization.Get("Editor.Validation.MissingStepNameFix")));
            }

            if (string.IsNullOrWhiteSpace(step.TextTemplate))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.MissingStepDescription", label),
                    _localization.Get("Editor.Validation.MissingStepDescriptionFix")));
            }

            // Runs even when the template is empty. In that case there are no placeholders, so
            // every reference with a key is reported as not used.
            ValidateReferences(recipe, step, label, issues);
        }
    }

    /// <summary>
    /// Applies the same rules, in the same order, as ValidateStep. Each message is prefixed with
    /// the step label and paired with a fix hint.
    /// </summary>
    private void ValidateReferences(Recipe recipe, RecipeStep step, string stepLabel, ICollection<RecipeValidationIssue> issues)
    {
        var placeholders = GetPlaceholders(step.TextTemplate);
        foreach (var placeholder in placeholders)
        {
            var known = step.IngredientRefs.Any(reference => string.Equals(reference.Key?.Trim(), placeholder, StringComparison.OrdinalIgnoreCase));
            if (!known)
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.PlaceholderIssue", stepLabel, placeholder),
                    _localization.Get("Editor.Validation.PlaceholderIssueFix")));
            }
        }

        foreach (var reference in step.IngredientRefs)
        {
            var key = reference.Key?.Trim() ?? string.Empty;
            var ingredientId = reference.IngredientId?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(key))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.RefNoKey", stepLabel),
                    _localization.Get("Editor.Validation.RefNoKeyFix")));
            }

            if (string.IsNullOrWhiteSpace(ingredientId))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.RefNoIngredient", stepLabel, key),
                    _localization.Get("Editor.Validation.RefNoIngredientFix")));
                // Skips the existence and unused checks for a reference that has no ingredient id.
                continue;
            }

            var ingredientExists = recipe.Ingredients.Any(ingredient => string.Equals(ingredient.Id, ingredientId, StringComparison.OrdinalIgnoreCase));
            if (!ingredientExists)
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.RefIngredientMissing", stepLabel, key),
                    _localization.Get("Editor.Validation.RefIngredientMissingFix")));
            }

            // Blank keys were already reported as RefNoKey, so they are not counted as unused too.
            if (!string.IsNullOrWhiteSpace(key) && !placeholders.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add(new RecipeValidationIssue(
                    _localization.Format("Editor.Validation.RefNotUsed", stepLabel, key),
                    _localization.Get("Editor.Validation.RefNotUsedFix")));
            }
        }
    }

    /// <summary>
    /// Reads two keys from one suffix. For example, "MissingTitle" reads
    /// Editor.Validation.MissingTitle and Editor.Validation.MissingTitleFix.
    /// </summary>
    private void Add(ICollection<RecipeValidationIssue> issues, string keySuffix)
    {
        issues.Add(new RecipeValidationIssue(
            _localization.Get($"Editor.Validation.{keySuffix}"),
            _localization.Get($"Editor.Validation.{keySuffix}Fix")));
    }

    /// <summary>
    /// A null template is treated as empty. Braces must hold at least one character and no nested
    /// brace. "Add {salt}, { Pepper } and {SALT}" gives ["salt", "Pepper"], since Distinct keeps
    /// the first spelling. "{ }" matches but is dropped as blank.
    /// </summary>
    private static List<string> GetPlaceholders(string template)
    {
        return [.. Regex.Matches(template ?? string.Empty, @"\{([^\{\}]+)\}")
            .Select(match => match.Groups[1].Value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}

/// <summary>
/// A localized problem and the hint that fixes it.
/// </summary>
public sealed record RecipeValidationIssue(string Message, string Fix);
