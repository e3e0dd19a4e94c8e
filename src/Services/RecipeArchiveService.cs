using System.IO;
using System.IO.Compression;
using System.Text.Json;
using JaldeNo.Helpers;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Moves recipes between libraries as one zip: each recipe's folder (recipe.json and its media)
/// is stored under a folder named after its slug.
/// </summary>
public sealed class RecipeArchiveService
{
    private const string RecipeFileName = "recipe.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly RecipeService _recipes;
    private readonly LocalizationService _localization;

    public RecipeArchiveService(RecipeService? recipes, LocalizationService? localization)
    {
        _localization = localization ?? AppServices.Localization;
        _recipes = recipes ?? new RecipeService(_localization);
    }

    /// <summary>
    /// Overwrites the file (the save dialog has asked). Two recipes with the same slug get folders
    /// "soup" and "soup-2", so their files never mix.
    /// </summary>
    public void Export(string archivePath, IReadOnlyCollection<Recipe> recipes)
    {
        using var archive = new ZipArchive(File.Create(archivePath), ZipArchiveMode.Create);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var recipe in recipes)
        {
            var name = FreeName(SafeSlug(recipe.Slug), candidate => !usedNames.Add(candidate));
            foreach (var file in Directory.EnumerateFiles(recipe.FolderPath, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(recipe.FolderPath, file).Replace(Path.DirectorySeparatorChar, '/');
                archive.CreateEntryFromFile(file, $"{name}/{relative}");
            }
        }
    }

    /// <summary>
    /// Lists every recipe.json in the zip. A file that is no zip, or a zip with no recipe, throws
    /// an InvalidDataException with a localized message.
    /// </summary>
    public RecipeArchiveAnalysis Analyze(string archivePath)
    {
        using var archive = OpenArchive(archivePath);
        var recipes = archive.Entries
            .Where(entry => entry.Name.Equals(RecipeFileName, StringComparison.OrdinalIgnoreCase))
            .Select(entry =>
            {
                var recipe = ReadRecipe(entry);
                return new RecipeArchiveCandidate(recipe.Title, entry.FullName, recipe.RecipeId, recipe.Slug);
            })
            .ToList();
        if (recipes.Count == 0)
            throw new InvalidDataException(_localization.Get("RecipeArchive.NoRecipes"));
        return new RecipeArchiveAnalysis(recipes);
    }

    /// <summary>
    /// Extracts each chosen recipe's folder into a new folder under the root, named after its slug
    /// or the first free "slug-N", and reads it back. A recipe that fails is reported and its
    /// folder removed, while the others go on. An entry that would land outside its new folder
    /// fails the recipe, so nothing is ever written outside the root.
    /// </summary>
    public RecipeArchiveImportResult Import(string archivePath, IReadOnlyCollection<string> recipeEntryPaths, string recipesRootFolder)
    {
        using var archive = OpenArchive(archivePath);
        var result = new RecipeArchiveImportResult();
        foreach (var entryPath in recipeEntryPaths)
        {
            var title = entryPath;
            string? folder = null;
            try
            {
                var recipeEntry = archive.GetEntry(entryPath)
                    ?? throw new InvalidDataException(_localization.Format("RecipeArchive.EntryMissing", entryPath));
                var recipe = ReadRecipe(recipeEntry);
                title = recipe.Title;
                var prefix = entryPath[..^recipeEntry.Name.Length];
                var root = Path.GetFullPath(recipesRootFolder);
                folder = Path.Combine(root, FreeName(SafeSlug(recipe.Slug), name => Path.Exists(Path.Combine(root, name))));
                Directory.CreateDirectory(folder);
                foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal) && entry.Name.Length > 0))
                {
                    var target = Path.GetFullPath(Path.Combine(folder, entry.FullName[prefix.Length..]));
                    if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        throw new InvalidDataException(_localization.Format("RecipeArchive.UnsafeEntry", entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target);
                }

                result.Imported.Add(_recipes.LoadRecipe(Path.Combine(folder, RecipeFileName)));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or NotSupportedException)
            {
                if (folder is not null && Directory.Exists(folder))
                    Directory.Delete(folder, true);
                result.Errors.Add(new RecipeArchiveImportError(title, ex.Message));
            }
        }

        return result;
    }

    private ZipArchive OpenArchive(string archivePath)
    {
        try
        {
            return ZipFile.OpenRead(archivePath);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException(_localization.Get("RecipeArchive.InvalidArchive"), ex);
        }
    }

    /// <summary>
    /// Reads only what the archive needs; an older file keeps its slug in "id".
    /// </summary>
    private static Recipe ReadRecipe(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        var recipe = JsonSerializer.Deserialize<Recipe>(stream, JsonOptions) ?? throw new InvalidDataException(entry.FullName);
        if (string.IsNullOrWhiteSpace(recipe.Slug))
            recipe.Slug = recipe.LegacyId ?? string.Empty;
        return recipe;
    }

    /// <summary>
    /// The slug comes from the archive, so it is slugified again before it names a folder.
    /// </summary>
    private static string SafeSlug(string slug) => RecipeDataHelper.Slugify(slug) is { Length: > 0 } safe ? safe : "recipe";

    private static string FreeName(string name, Func<string, bool> isTaken)
    {
        var candidate = name;
        for (var number = 2; isTaken(candidate); number++)
            candidate = $"{name}-{number}";
        return candidate;
    }
}

public sealed record RecipeArchiveCandidate(string Title, string RecipeEntryPath, string RecipeId, string Slug);

public sealed record RecipeArchiveAnalysis(IReadOnlyList<RecipeArchiveCandidate> Recipes);

public sealed record RecipeArchiveImportError(string Title, string Message);

public sealed class RecipeArchiveImportResult
{
    public List<Recipe> Imported { get; } = [];
    public List<RecipeArchiveImportError> Errors { get; } = [];
    public bool IsSuccessful => Errors.Count == 0;
}
