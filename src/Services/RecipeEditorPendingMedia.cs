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

    /// <summary>
    /// For a copy: the local cover, step images and step videos that the references still name in
    /// the source recipe's folder, so the save brings them into the copy's own folder. Files picked
    /// in the editor, web URLs and missing files are left as they are.
    /// </summary>
    public void AddSourceRecipeMedia(Recipe copy, string sourceFolderPath)
    {
        CoverImageSourcePath ??= FindSourceFile(sourceFolderPath, copy.CoverImage);
        foreach (var step in copy.Steps)
        {
            if (!StepImageSourcePaths.ContainsKey(step) && FindSourceFile(sourceFolderPath, step.Image) is { } image)
                StepImageSourcePaths[step] = image;
            if (!StepVideoSourcePaths.ContainsKey(step) && FindSourceFile(sourceFolderPath, step.Video) is { } video)
                StepVideoSourcePaths[step] = video;
        }
    }

    private static string? FindSourceFile(string folderPath, string reference) =>
        RecipePathResolver.TryResolveLocalPath(folderPath, reference, out var path) && File.Exists(path) ? path : null;

    public void Clear()
    {
        CoverImageSourcePath = null;
        StepImageSourcePaths.Clear();
        StepVideoSourcePaths.Clear();
    }
}
