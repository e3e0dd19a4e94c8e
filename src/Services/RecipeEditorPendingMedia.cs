using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Files picked in the editor that the next save copies into the recipe folder. The step maps are
/// keyed by the step object itself, so a picked file follows its step when steps are reordered.
/// </summary>
public sealed class RecipeEditorPendingMedia
{
    public string? CoverImageSourcePath { get; set; }

    public Dictionary<RecipeStep, string> StepImageSourcePaths { get; } = [];

    public Dictionary<RecipeStep, string> StepVideoSourcePaths { get; } = [];

    public void Clear()
    {
        CoverImageSourcePath = null;
        StepImageSourcePaths.Clear();
        StepVideoSourcePaths.Clear();
    }
}
