/*
 * Saves an edited recipe to disk together with its media. Cover, step image and step video
 * references that are http(s) URLs or absolute local paths are downloaded or copied into the
 * recipe folder, and each is rewritten to a bare file name before the recipe is saved. New recipes
 * are built in a hidden staging folder under the recipes root and moved into place only after the
 * written recipe.json loads back. Existing recipes are saved in their own folder. Both paths
 * snapshot the media references first; on failure they restore the snapshot, remove what they
 * created and rethrow.
 */
using System.Collections.Generic;
using System.IO;
using JaldeNo.Models;

namespace JaldeNo.Services;

public sealed class RecipeEditorSaveService
{
    private readonly RecipeService _recipes;
    private readonly WebMediaDownloadService _webMediaDownloader;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Optional hook that runs after media import and just before SaveRecipe, in both save paths;
    /// only the internal constructor can set it.
    /// </summary>
    private readonly Action? _beforeRecipeSave;

    public RecipeEditorSaveService(
        RecipeService? recipes = null,
        WebMediaDownloadService? webMediaDownloader = null,
        LocalizationService? localization = null)
        : this(recipes, webMediaDownloader, localization, null)
    {
    }

    internal RecipeEditorSaveService(
        RecipeService? recipes,
        WebMediaDownloadService? webMediaDownloader,
        LocalizationService? localization,
        Action? beforeRecipeSave)
    {
        // Localization is resolved first because the default RecipeService and downloader are both
        // built with it.
        _localization = localization ?? AppServices.Localization;
        _recipes = recipes ?? new RecipeService(_localization);
        _webMediaDownloader = webMediaDownloader ?? new WebMediaDownloadService(null, _localization);
        _beforeRecipeSave = beforeRecipeSave;
    }

    /// <summary>
    /// New recipes go to root/Id and fail with RecipeFolderExistsException if that folder already
    /// exists. Existing recipes keep their FolderPath, falling back to root/Id when it is blank,
    /// and the folder is created if missing.
    /// </summary>
    public async Task SaveAsync(Recipe recipe, string recipesRootFolder, bool isNewRecipe, RecipeEditorPendingMedia pendingMedia, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(pendingMedia);

        if (isNewRecipe)
        {
            // The Id is checked against the root before the existence test, so an Id that escapes
            // the root throws InvalidDataException before any directory is touched.
            var folderPath = GetSafeNewRecipeFolderPath(recipesRootFolder, recipe.Id);
            if (Directory.Exists(folderPath))
            {
                throw new RecipeFolderExistsException(folderPath);
            }

            await SaveNewAsync(recipe, recipesRootFolder, folderPath, pendingMedia, cancellationToken);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(recipe.FolderPath))
            {
                recipe.FolderPath = Path.Combine(recipesRootFolder, recipe.Id);
            }

            Directory.CreateDirectory(recipe.FolderPath);
            await SaveExistingAsync(recipe, pendingMedia, cancellationToken);
        }

        // Reached only when the save did not throw, so after a failure the pending sources are
        // still there for a retry.
        pendingMedia.Clear();
    }

    /// <summary>
    /// Staging keeps a half-written new recipe from ever appearing under its final name.
    /// </summary>
    private async Task SaveNewAsync(Recipe recipe, string recipesRootFolder, string targetFolderPath, RecipeEditorPendingMedia pendingMedia, CancellationToken cancellationToken)
    {
        // The full root path with trailing separators removed is also the prefix that
        // TryDeleteStagingFolder checks the staging folder against.
        var recipesRoot = Path.GetFullPath(recipesRootFolder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // The GUID in "N" format (32 hex digits, no hyphens) keeps concurrent saves from sharing a
        // staging folder.
        var stagingFolderPath = Path.Combine(recipesRoot, $".srr-staging-{Guid.NewGuid():N}");
        var mediaSnapshot = CaptureMedia(recipe);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(stagingFolderPath);
            // Pointing FolderPath at staging makes every copy and download during import land
            // there.
            recipe.FolderPath = stagingFolderPath;

            // No created-file list is kept here because a failure deletes the whole staging folder
            // instead.
            await ImportMediaAsync(recipe, pendingMedia, null, cancellationToken);
            _beforeRecipeSave?.Invoke();
            _recipes.SaveRecipe(recipe);
            // Reading recipe.json back checks that it parses; an exception takes the catch path
            // before anything is moved.
            _recipes.LoadRecipe(Path.Combine(stagingFolderPath, "recipe.json"));

            cancellationToken.ThrowIfCancellationRequested();
            // Directory.Move fails if the target folder has appeared since the existence check,
            // and that also leads to the cleanup path.
            Directory.Move(stagingFolderPath, targetFolderPath);
            recipe.FolderPath = targetFolderPath;
        }
        catch
        {
            // Restoring first keeps the in-memory recipe from pointing into the staging folder
            // that is about to be deleted.
            RestoreMedia(recipe, mediaSnapshot);
            TryDeleteStagingFolder(recipesRoot, stagingFolderPath);
            throw;
        }
    }

    /// <summary>
    /// Saves in place and records each media file this call adds, so a failure deletes only those
    /// files and leaves files that were already in the folder.
    /// </summary>
    private async Task SaveExistingAsync(Recipe recipe, RecipeEditorPendingMedia pendingMedia, CancellationToken cancellationToken)
    {
        var mediaSnapshot = CaptureMedia(recipe);
        var createdFiles = new List<string>();

        try
        {
            await ImportMediaAsync(recipe, pendingMedia, createdFiles, cancellationToken);
            _beforeRecipeSave?.Invoke();
            _recipes.SaveRecipe(recipe);
        }
        catch
        {
            RestoreMedia(recipe, mediaSnapshot);
            DeleteCreatedRecipeMedia(recipe.FolderPath, createdFiles);
            throw;
        }
    }

    /// <summary>
    /// Cover: a pending source wins, otherwise a web URL is downloaded, otherwise an existing
    /// absolute path is copied; relative names stay as they are. Step images follow the same order
    /// without the pending source, and pending step images are applied afterwards. Step videos are
    /// only copied, never downloaded.
    /// </summary>
    private async Task ImportMediaAsync(Recipe recipe, RecipeEditorPendingMedia pendingMedia, ICollection<string>? createdFiles, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(pendingMedia.CoverImageSourcePath))
        {
            recipe.CoverImage = CopyFileToRecipeFolder(recipe, pendingMedia.CoverImageSourcePath, recipe.CoverImage, createdFiles);
        }
        else if (IsWebUrl(recipe.CoverImage))
        {
            recipe.CoverImage = await DownloadImageAsync(recipe, recipe.CoverImage, "cover", createdFiles, cancellationToken);
        }
        else if (Path.IsPathRooted(recipe.CoverImage) && File.Exists(recipe.CoverImage))
        {
            recipe.CoverImage = CopyFileToRecipeFolder(recipe, recipe.CoverImage, recipe.CoverImage, createdFiles);
        }

        foreach (var step in recipe.Steps)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsWebUrl(step.Image))
            {
                step.Image = await DownloadImageAsync(recipe, step.Image, $"step-{step.Id}", createdFiles, cancellationToken);
            }
            else if (Path.IsPathRooted(step.Image) && File.Exists(step.Image))
            {
                step.Image = CopyFileToRecipeFolder(recipe, step.Image, step.Image, createdFiles);
            }
        }

        // ToList iterates over a copy of the pending entries.
        foreach (var sourceStepImage in pendingMedia.StepImageSourcePaths.ToList())
        {
            // A pending source replaces the loop's result but reuses its file name. For example,
            // with Image "a.jpg" already in the folder and a pending "/tmp/b.png", the content of
            // b.png is copied as "a-1.jpg".
            sourceStepImage.Key.Image = CopyFileToRecipeFolder(recipe, sourceStepImage.Value, sourceStepImage.Key.Image, createdFiles);
        }

        foreach (var step in recipe.Steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Path.IsPathRooted(step.Video) && File.Exists(step.Video))
            {
                step.Video = CopyFileToRecipeFolder(recipe, step.Video, step.Video, createdFiles);
            }
        }

        foreach (var sourceStepVideo in pendingMedia.StepVideoSourcePaths.ToList())
        {
            sourceStepVideo.Key.Video = CopyFileToRecipeFolder(recipe, sourceStepVideo.Value, sourceStepVideo.Key.Video, createdFiles);
        }
    }

    /// <summary>
    /// The extension comes from the URL path and falls back to ".jpg" when it is missing or longer
    /// than 8 characters including the dot. The name is the slugified title plus "-cover" or
    /// "-step-&lt;id&gt;". The file is recorded only after the download completes.
    /// </summary>
    private async Task<string> DownloadImageAsync(Recipe recipe, string imageUrl, string nameSuffix, ICollection<string>? createdFiles, CancellationToken cancellationToken)
    {
        var uri = new Uri(imageUrl, UriKind.Absolute);
        var extension = Path.GetExtension(uri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 8)
        {
            extension = ".jpg";
        }

        var fileName = JaldeNo.Helpers.RecipeDataHelper.Slugify(recipe.Title) + "-" + nameSuffix + extension;
        var targetPath = GetAvailableMediaPath(recipe.FolderPath, fileName, fileName);
        await _webMediaDownloader.DownloadToFileAsync(imageUrl, targetPath, recipe.SourceUrl, cancellationToken);
        createdFiles?.Add(targetPath);
        return Path.GetFileName(targetPath);
    }

    /// <summary>
    /// A missing or blank source returns the preferred reference unchanged. The target name comes
    /// from the preferred reference, or from the source when that name is blank.
    /// </summary>
    private static string CopyFileToRecipeFolder(Recipe recipe, string sourcePath, string? preferredRelativePath, ICollection<string>? createdFiles)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return preferredRelativePath!;
        }

        var fileName = Path.GetFileName(preferredRelativePath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = Path.GetFileName(sourcePath);
        }

        var targetPath = GetAvailableMediaPath(recipe.FolderPath, fileName, sourcePath);
        // When the target resolves to the source itself, the file is already in the folder, so
        // nothing is copied or recorded as created. The comparison ignores case.
        if (string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFileName(targetPath);
        }

        // Overwrite is off; GetAvailableMediaPath has already picked a free name.
        File.Copy(sourcePath, targetPath, false);
        createdFiles?.Add(targetPath);
        return Path.GetFileName(targetPath);
    }

    /// <summary>
    /// Returns the plain name when it is free or is the source file itself; otherwise numbers from
    /// the base name. For example, with cover.jpg and cover-1.jpg taken, the result is cover-2.jpg.
    /// </summary>
    private static string GetAvailableMediaPath(string recipeFolder, string fileName, string sourcePath)
    {
        var targetPath = Path.Combine(recipeFolder, fileName);
        if (File.Exists(targetPath) && string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
        {
            return targetPath;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var counter = 1;
        while (File.Exists(targetPath))
        {
            targetPath = Path.Combine(recipeFolder, $"{baseName}-{counter}{extension}");
            counter++;
        }

        return targetPath;
    }

    /// <summary>
    /// A trailing separator is appended so that a sibling such as "Recipes2" cannot pass as inside
    /// "Recipes". For example, the Id "../other" resolves beside the root and fails the prefix
    /// check.
    /// </summary>
    private string GetSafeNewRecipeFolderPath(string recipesRootFolder, string recipeId)
    {
        var rootPath = Path.GetFullPath(recipesRootFolder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var folderPath = Path.GetFullPath(Path.Combine(rootPath, recipeId));
        if (!folderPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(_localization.Get("Editor.Validation.InvalidIdFix"));
        }

        return folderPath;
    }

    /// <summary>
    /// Step entries are keyed by the step objects present at capture time, so steps added later are
    /// not restored.
    /// </summary>
    private static MediaSnapshot CaptureMedia(Recipe recipe)
    {
        return new MediaSnapshot(
            recipe.FolderPath,
            recipe.CoverImage,
            recipe.Steps.ToDictionary(step => step, step => (step.Image, step.Video)));
    }

    private static void RestoreMedia(Recipe recipe, MediaSnapshot snapshot)
    {
        recipe.FolderPath = snapshot.FolderPath;
        recipe.CoverImage = snapshot.CoverImage;
        foreach (var step in snapshot.StepMedia)
        {
            step.Key.Image = step.Value.Image;
            step.Key.Video = step.Value.Video;
        }
    }

    /// <summary>
    /// Deletes only files whose full path lies inside the recipe folder. Errors are handled per
    /// file so that the remaining files are still tried.
    /// </summary>
    private static void DeleteCreatedRecipeMedia(string recipeFolder, IEnumerable<string> createdFiles)
    {
        var folderPath = Path.GetFullPath(recipeFolder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        foreach (var createdFile in createdFiles)
        {
            try
            {
                var fullPath = Path.GetFullPath(createdFile);
                if (fullPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(fullPath);
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException)
            {
                // Best-effort cleanup for files created by this failed save operation.
            }
        }
    }

    /// <summary>
    /// The recursive delete runs only when the staging path resolves inside the recipes root.
    /// </summary>
    private static void TryDeleteStagingFolder(string recipesRoot, string stagingFolderPath)
    {
        try
        {
            var rootPath = recipesRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(stagingFolderPath);
            if (fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) && Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, true);
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            // Staging cleanup must not mask the save failure.
        }
    }

    /// <summary>
    /// Only absolute http and https URIs count; a null value, a relative name or a local path such
    /// as a file URI returns false.
    /// </summary>
    private static bool IsWebUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private sealed record MediaSnapshot(string FolderPath, string CoverImage, Dictionary<RecipeStep, (string Image, string Video)> StepMedia);
}

/// <summary>
/// A separate IOException type that carries the folder path, so callers can tell this case apart
/// from other IO failures.
/// </summary>
public sealed class RecipeFolderExistsException : IOException
{
    public RecipeFolderExistsException(string folderPath)
        : base("The recipe folder already exists: " + folderPath)
    {
        FolderPath = folderPath;
    }

    public string FolderPath { get; }
}
