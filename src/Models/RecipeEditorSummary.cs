/*
 * Init-only view data for a recipe editor preview: a summary with title, description, cover path,
 * meta text and step previews, where each step carries display texts and an optional image source.
 */
namespace JaldeNo.Models;

public sealed class RecipeEditorSummary
{
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// This has no initializer, so it is null unless it is set.
    /// </summary>
    public string CoverImagePath { get; init; }
    public string MetaText { get; init; } = string.Empty;
    public IReadOnlyList<RecipeStepPreview> Steps { get; init; } = [];
}

public sealed class RecipeStepPreview
{
    public string Title { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string TimerText { get; init; } = string.Empty;
    public string VideoText { get; init; } = string.Empty;
    public string? ImageSource { get; init; }
}
