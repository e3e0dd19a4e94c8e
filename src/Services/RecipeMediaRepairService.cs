/*
 * Repairs broken recipe media references by copying local files, or downloading web files, into
 * the recipe's "media" folder and pointing each reference at the new copy. RepairAsync groups the
 * issues by recipe and repairs each recipe as a unit. It records the original references, imports
 * every issue, rewrites each reference as a forward-slash path relative to the recipe folder, and
 * saves the recipe. If anything fails, RollBack restores the references and deletes the files
 * created for that recipe. Cancellation is rethrown, while other failures are recorded in
 * RecipeMediaRepairResult and the loop moves on to the next recipe.
 */
using JaldeNo.Models;

namespace JaldeNo.Services;

public sealed class RecipeMediaRepairService
{
    private readonly RecipeService _recipes;
    private readonly WebMediaDownloadService _webMediaDownloader;
    private readonly LocalizationService _localization;

    /// <summary>
    /// Null dependencies fall back to defaults, and the downloader is built from the given
    /// HttpClient and the chosen localization service.
    /// </summary>
    public RecipeMediaRepairService(
        RecipeService? recipes = null,
        HttpClient? http = null,
        LocalizationService? localization = null)
    {
        _recipes = recipes ?? new RecipeService();
        _localization = localization ?? AppServices.Localization;
        _webMediaDownloader = new WebMediaDownloadService(http, _localization);
    }

    public async Task<RecipeMediaRepairResult> RepairAsync(
        IReadOnlyCollection<RecipeMediaRepairIssue> issues,
        IProgress<RecipeMediaRepairProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new RecipeMediaRepairResult();
        var groups = issues.GroupBy(x => x.Recipe).ToList();
        for (var index = 0; index < groups.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var group = groups[index];
            // Progress is reported before a recipe is processed, so three recipes report 0/3, 1/3
            // and 2/3, then 3/3 with an empty title when the loop ends.
            progress?.Report(new RecipeMediaRepairProgress(index, groups.Count, group.Key.Title));
            // The snapshot is taken before any reference changes so RollBack can restore them, and
            // the created list lets it delete the copies made for this recipe.
            var originals = group.ToDictionary(x => x, GetReference);
            var created = new List<string>();
            try
            {
                foreach (var issue in group)
                {
                    var copied = await ImportAsync(issue, created, cancellationToken);
                    // For a recipe folder C:\R and a copy at C:\R\media\a.jpg, the stored
                    // reference becomes "media/a.jpg".
                    SetReference(issue, Path.GetRelativePath(group.Key.FolderPath, copied).Replace('\\', '/'));
                }

                // The recipe is saved only after every issue in the group has been imported, and a
                // failing save is rolled back like any other failure.
                _recipes.SaveRecipe(group.Key);
                result.RepairedRecipes++;
                // This counts issues, not distinct files, so two issues naming the same source add
                // two.
                result.RepairedMedia += group.Count();
            }
            catch (OperationCanceledException)
            {
                // Cancellation undoes only the current recipe; recipes saved earlier stay
                // repaired.
                RollBack(originals, created);
                throw;
            }
            catch (Exception ex)
            {
                RollBack(originals, created);
                // Any other failure is recorded with the recipe title so one bad recipe does not
                // stop the rest.
                result.Errors.Add(new RecipeMediaRepairError(group.Key.Title, ex.Message));
            }
        }
        progress?.Report(new RecipeMediaRepairProgress(groups.Count, groups.Count, string.Empty));
        return result;
    }

    private async Task<string> ImportAsync(
        RecipeMediaRepairIssue issue,
        ICollection<string> created,
        CancellationToken token)
    {
        var folder = Path.Combine(issue.Recipe.FolderPath, "media");
        Directory.CreateDirectory(folder);

        if (RecipePathResolver.IsExternalWebUrl(issue.Reference))
            return await DownloadAsync(issue, folder, created, token);

        // Rooted references are used as they are, and relative ones are resolved against the
        // recipe folder.
        var source = Path.GetFullPath(Path.IsPathRooted(issue.Reference)
            ? issue.Reference
            : Path.Combine(issue.Recipe.FolderPath, issue.Reference));
        if (!File.Exists(source))
            throw new FileNotFoundException(_localization.Format("MediaRepair.SourceMissing", issue.Reference));

        var target = UniquePath(folder, Path.GetFileName(source), issue);
        try
        {
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            // CreateNew throws instead of overwriting if the chosen name was taken after
            // UniquePath checked it.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await input.CopyToAsync(output, token);
            await output.FlushAsync(token);
        }
        catch
        {
            // A partial copy is deleted here because the target is added to created only after the
            // copy succeeds.
            TryDelete(target);
            throw;
        }
        created.Add(target);
        return target;
    }

    private async Task<string> DownloadAsync(
        RecipeMediaRepairIssue issue,
        string folder,
        ICollection<string> created,
        CancellationToken token)
    {
        var fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(issue.Reference).AbsolutePath));
        var extension = Path.GetExtension(fileName);
        // The extension length includes the dot, so ".webp" is kept, while a missing extension or
        // ".thumbnail" becomes ".jpg" with a name built from the field.
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 6)
        {
            extension = ".jpg";
            fileName = BaseName(issue) + extension;
        }
        var target = UniquePath(folder, fileName, issue);
        await _webMediaDownloader.DownloadToFileAsync(
            issue.Reference,
            target,
            issue.Recipe.SourceUrl,
            token);
        created.Add(target);
        return target;
    }

    /// <summary>
    /// Invalid file-name characters become '-'. A numbered suffix is then added until the name is
    /// free, so an existing "a.jpg" gives "a-1.jpg", then "a-2.jpg".
    /// </summary>
    private static string UniquePath(string folder, string name, RecipeMediaRepairIssue issue)
    {
        var invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        if (name.Length == 0)
            name = BaseName(issue) + ".jpg";
        var target = Path.Combine(folder, name);
        var number = 1;
        while (File.Exists(target))
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)}-{number++}{Path.GetExtension(name)}");
        return target;
    }

    /// <summary>
    /// A missing step gives id 0, and every field other than the cover image or a step image is
    /// named as a video.
    /// </summary>
    private static string BaseName(RecipeMediaRepairIssue issue) => issue.Field switch
    {
        RecipeMediaField.CoverImage => "cover",
        RecipeMediaField.StepImage => $"step-{issue.Step?.Id ?? 0}-image",
        _ => $"step-{issue.Step?.Id ?? 0}-video"
    };

    private static string GetReference(RecipeMediaRepairIssue issue) => issue.Field switch
    {
        RecipeMediaField.CoverImage => issue.Recipe.CoverImage,
        RecipeMediaField.StepImage => issue.Step?.Image ?? "",
        _ => issue.Step?.Video ?? ""
    };

    /// <summary>
    /// Step fields are left unchanged when the issue has no step.
    /// </summary>
    private static void SetReference(RecipeMediaRepairIssue issue, string value)
    {
        if (issue.Field == RecipeMediaField.CoverImage) issue.Recipe.CoverImage = value;
        else if (issue.Field == RecipeMediaField.StepImage && issue.Step is not null) issue.Step.Image = value;
        else if (issue.Step is not null) issue.Step.Video = value;
    }

    private static void RollBack(
        IReadOnlyDictionary<RecipeMediaRepairIssue, string> originals,
        IEnumerable<string> files)
    {
        foreach (var (issue, value) in originals)
            SetReference(issue, value);
        foreach (var file in files)
            TryDelete(file);
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so cleanup never replaces the exception that
    /// started the rollback.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed class RecipeMediaRepairResult
{
    public int RepairedRecipes { get; set; }
    public int RepairedMedia { get; set; }
    public List<RecipeMediaRepairError> Errors { get; } = [];
    /// <summary>
    /// True when no recipe recorded an error, even if nothing was repaired.
    /// </summary>
    public bool IsSuccessful => Errors.Count == 0;
}
