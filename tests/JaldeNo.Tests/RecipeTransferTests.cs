/*
 * Exercises the recipe services end to end against real files in a temporary folder: zip export,
 * analysis and import, all-or-nothing batch saving, and the check run before publishing. Recipes
 * come from RecipeLibraryTests.CreateRecipe, are adjusted by a callback and then written by one
 * shared RecipeService. That service gets the English localization set up in the constructor, so
 * expected messages can be formatted from the same instance the services use. Each test owns its
 * TestFolder, so library folders and archives from different tests never meet.
 */
using System.IO.Compression;
using JaldeNo.Helpers;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class RecipeTransferTests
{
    private readonly LocalizationService _localization = new();
    private readonly RecipeService _recipes;

    /// <summary>
    /// English is set once here, so every expected text built with _localization.Get or Format
    /// below is in the language the services answer in.
    /// </summary>
    public RecipeTransferTests()
    {
        _localization.SetLanguage("en");
        _recipes = new RecipeService(_localization);
    }

    /// <summary>
    /// Builds a recipe in library/&lt;slug of title&gt; and returns it with that folder. For
    /// example, "Soup" lands in library/soup, which is why the tests write media files under
    /// library/soup and library/cake.
    /// </summary>
    private Recipe Save(TestFolder folder, string title, Action<Recipe>? change = null)
    {
        var recipe = RecipeLibraryTests.CreateRecipe(folder.Combine("library", RecipeDataHelper.Slugify(title)), title);
        // The change runs before SaveRecipe, so the saved recipe.json already holds it; a null
        // change saves the recipe as created.
        change?.Invoke(recipe);
        _recipes.SaveRecipe(recipe);
        return recipe;
    }

    [Fact]
    public void ExportedRecipesAreAnalyzedAndImportedIntoNewFoldersWithTheirMedia()
    {
        using var folder = new TestFolder();
        var soup = Save(folder, "Soup", recipe => recipe.CoverImage = "cover.jpg");
        folder.Write("library/soup/cover.jpg", "cover");
        var cake = Save(folder, "Cake", recipe => recipe.Steps[0].Image = "img/mix.jpg");
        folder.Write("library/cake/img/mix.jpg", "mix");
        var service = new RecipeArchiveService(null, _localization);
        var zip = folder.Combine("recipes.zip");

        // Each recipe is exported under its slug folder, which is why the entries read back as
        // soup/recipe.json and cake/recipe.json.
        service.Export(zip, [soup, cake]);
        var candidates = service.Analyze(zip).Recipes;
        var target = folder.Combine("imported");
        // The same cake is imported twice into one target. The first copy takes imported/cake and
        // the second gets imported/cake-2, so nothing is overwritten.
        var first = service.Import(zip, ["cake/recipe.json"], target);
        var second = service.Import(zip, ["cake/recipe.json"], target);

        // Candidates come back in export order, each with its title, entry path, recipe id and
        // slug.
        Assert.Equal(
            [("Soup", "soup/recipe.json", soup.RecipeId, "soup"), ("Cake", "cake/recipe.json", cake.RecipeId, "cake")],
            candidates.Select(candidate => (candidate.Title, candidate.RecipeEntryPath, candidate.RecipeId, candidate.Slug)));
        Assert.True(first.IsSuccessful && second.IsSuccessful);
        Assert.Equal(Path.Combine(target, "cake"), Assert.Single(first.Imported).FolderPath);
        Assert.Equal(Path.Combine(target, "cake-2"), Assert.Single(second.Imported).FolderPath);
        // The step image travelled with the second import and kept its img/ subfolder.
        Assert.Equal("mix", File.ReadAllText(Path.Combine(target, "cake-2", "img", "mix.jpg")));
        // Both imports load as separate recipes from the target.
        Assert.Equal(["Cake", "Cake"], _recipes.LoadAllRecipes(target).Recipes.Select(recipe => recipe.Title));
    }

    [Fact]
    public void ArchiveRefusesNonZipsEmptyZipsAndEntriesLeavingTheRecipeFolder()
    {
        using var folder = new TestFolder();
        var service = new RecipeArchiveService(null, _localization);
        var zip = folder.Combine("evil.zip");
        // The evil recipe also owns an entry whose path climbs two levels above its folder; the
        // good recipe beside it is ordinary.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in new[]
            {
                ("evil/recipe.json", """{"title":"Evil","slug":"evil"}"""),
                ("evil/../../escaped.txt", "x"),
                ("good/recipe.json", """{"title":"Good","slug":"good"}""")
            })
            {
                // Each writer is disposed before the next CreateEntry, because a ZipArchive in
                // Create mode can have only one entry stream open at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        // Both recipes are asked for in one call, so a rejected recipe must not stop the other
        // one.
        var result = service.Import(zip, ["evil/recipe.json", "good/recipe.json"], folder.Combine("root"));

        // One failed recipe makes the result unsuccessful even though Good was imported.
        Assert.False(result.IsSuccessful);
        Assert.Equal("Good", Assert.Single(result.Imported).Title);
        var error = Assert.Single(result.Errors);
        // The error carries the recipe's title and the offending entry path exactly as stored.
        Assert.Equal(("Evil", _localization.Format("RecipeArchive.UnsafeEntry", "evil/../../escaped.txt")), (error.Title, error.Message));
        // Only good exists under root, so the rejected recipe left no partial folder behind.
        Assert.Equal(["good"], Directory.GetDirectories(folder.Combine("root")).Select(Path.GetFileName));
        // Resolved from root/evil, the path ../../escaped.txt would point at the test folder
        // itself, so this is where an escaped file would appear.
        Assert.False(File.Exists(folder.Combine("escaped.txt")));

        // A text file with a .zip name must fail with the localized invalid-archive message.
        var notZip = folder.Write("notes.zip", "not a zip");
        Assert.Equal(_localization.Get("RecipeArchive.InvalidArchive"), Assert.Throws<InvalidDataException>(() => service.Analyze(notZip)).Message);
        var empty = folder.Combine("empty.zip");
        // Creating an archive and disposing it at once leaves a valid zip with no entries.
        ZipFile.Open(empty, ZipArchiveMode.Create).Dispose();
        Assert.Equal(_localization.Get("RecipeArchive.NoRecipes"), Assert.Throws<InvalidDataException>(() => service.Analyze(empty)).Message);
    }

    [Fact]
    public async Task BatchRenameSavesAllOrPutsBackTheRecipesAlreadyWritten()
    {
        using var folder = new TestFolder();
        Recipe[] recipes = [Save(folder, "Soup"), Save(folder, "Cake")];
        var service = new RecipeBatchUpdateService(_recipes, _localization);
        // The metadata window's edit: clones with the renamed category.
        List<Recipe> Renamed(string category) => [.. recipes.Select(original =>
        {
            var recipe = RecipeDataHelper.CloneRecipe(original);
            // FolderPath is set on each clone so that it saves over its original's recipe.json.
            recipe.FolderPath = original.FolderPath;
            recipe.Categories = [category];
            recipe.NormalizeCategories();
            return recipe;
        })];

        // In the first round both files end up with Lunch as their only category.
        await service.SaveBatchAsync(Renamed("Lunch"));
        Assert.All(recipes, recipe => Assert.Equal(["Lunch"], _recipes.LoadRecipe(Path.Combine(recipe.FolderPath, "recipe.json")).Categories));

        var soupPath = Path.Combine(recipes[0].FolderPath, "recipe.json");
        var before = File.ReadAllText(soupPath);
        // A directory named recipe.json.tmp in Cake's folder stops Cake's temporary file from
        // being written, so the Dinner batch fails on Cake.
        Directory.CreateDirectory(Path.Combine(recipes[1].FolderPath, "recipe.json.tmp"));
        var exception = await Assert.ThrowsAsync<IOException>(() => service.SaveBatchAsync(Renamed("Dinner")));
        // The detail argument is empty, so only the localized prefix naming Cake is compared.
        Assert.StartsWith(_localization.Format("Metadata.BatchSaveFailed", "Cake", string.Empty), exception.Message);
        // Soup's file must still hold exactly its Lunch content from before the failed Dinner
        // batch.
        Assert.Equal(before, File.ReadAllText(soupPath));
    }

    [Fact]
    public void PublicationCheckReportsImagesAndVideosTheWebsiteDrops()
    {
        using var folder = new TestFolder();
        // cover.jpg is never written, so Soup's cover has no file.
        var missingCover = Save(folder, "Soup", recipe => recipe.CoverImage = "cover.jpg");
        // The video file exists on disk but is not a web address.
        var localVideo = Save(folder, "Cake", recipe => recipe.Steps[0].Video = "mix.mp4");
        folder.Write("library/cake/mix.mp4", "video");
        // Tea has an existing cover and a URL video, so it raises no issue.
        var fine = Save(folder, "Tea", recipe =>
        {
            recipe.CoverImage = "tea.jpg";
            recipe.Steps[0].Video = "https://video.example/tea";
        });
        folder.Write("library/tea/tea.jpg", "image");
        // ShowOnWeb false takes Hidden out of the check, so its missing cover is not reported.
        var hidden = Save(folder, "Hidden", recipe => (recipe.ShowOnWeb, recipe.CoverImage) = (false, "missing.jpg"));

        var result = new RecipePublicationValidationService().Validate([missingCover, localVideo, fine, hidden]);

        // The validator is built without a localization argument, so expectations are formatted
        // with AppServices.Localization.
        var localization = AppServices.Localization;
        // Three of the four recipes are published, Hidden being excluded. Two of those have
        // issues: Soup and Cake.
        Assert.Equal((3, 2, true), (result.PublishedRecipeCount, result.AffectedRecipeCount, result.HasIssues));
        Assert.Equal(
        [
            "Soup: " + localization.Format("PublicationCheck.CoverImageDropped", "cover.jpg"),
            "Cake: " + localization.Format("PublicationCheck.StepVideoNotWeb", "Mix", "mix.mp4")
        ], result.Issues.Select(issue => issue.ToString()));
        // Every problem text is translated, so no raw PublicationCheck key is left in any issue.
        Assert.DoesNotContain(result.Issues, issue => issue.Problem.StartsWith("PublicationCheck."));
    }
}
