using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class RecipeMediaTests
{
    private readonly LocalizationService _localization = new();

    public RecipeMediaTests()
    {
        _localization.SetLanguage("en");
    }

    [Fact]
    public async Task EditorSavesNewRecipeWithItsMediaAndRollsBackFailedSaves()
    {
        using var folder = new TestFolder();
        await using var server = new TestWebServer();
        server.Files["/photos/step.png"] = "step image";
        var root = folder.Combine("recipes");
        var recipeFolder = Path.Combine(root, "gulas");
        var saver = new RecipeEditorSaveService(new RecipeService(_localization), new WebMediaDownloadService(server.CreateClient(), _localization), _localization);
        var session = new RecipeEditorSession(null, false, "Main");
        var recipe = session.WorkingRecipe;
        recipe.Title = "Guláš";
        recipe.Ingredients.Add(new Ingredient { Name = "beef", Amount = 500, Unit = "g" });
        recipe.Steps.Add(new RecipeStep { Title = "Cook", TextTemplate = "Cook it.", Image = server.Url("/photos/step.png") });
        // The picked local cover waits as pending media until the save copies it in.
        var pending = new RecipeEditorPendingMedia { CoverImageSourcePath = folder.Write("picked/cover.jpg", "cover image") };
        Assert.Empty(new RecipeValidationService(_localization).Validate(recipe, normalizeGeneratedValues: true));

        await saver.SaveAsync(recipe, root, session.IsNewRecipe, pending);

        var saved = new RecipeService(_localization).LoadRecipe(Path.Combine(recipeFolder, "recipe.json"));
        // The local cover keeps its file name; the downloaded step image is named from the slug,
        // the step number and the URL's extension.
        Assert.Equal(("cover.jpg", "gulas-step-1.png"), (saved.CoverImage, saved.Steps[0].Image));
        Assert.Equal(["cover image", "step image"], new[] { "cover.jpg", "gulas-step-1.png" }.Select(name => File.ReadAllText(Path.Combine(recipeFolder, name))));
        // Pending media is cleared once it has been copied.
        Assert.Null(pending.CoverImageSourcePath);

        var copySession = new RecipeEditorSession(saved, true, "Main");
        var copy = copySession.WorkingRecipe;
        // A new recipe whose folder already exists is refused, not merged.
        await Assert.ThrowsAsync<RecipeFolderExistsException>(() => saver.SaveAsync(copy, root, true, new RecipeEditorPendingMedia()));

        // A failed download rolls back a new recipe (staging folder) and an existing one (files it copied).
        var brokenUrl = server.Url("/photos/missing.png");
        var other = new RecipeEditorSession(null, false, "Main").WorkingRecipe;
        other.Id = "other";
        other.Steps.Add(new RecipeStep { Image = brokenUrl });
        var otherPending = new RecipeEditorPendingMedia { CoverImageSourcePath = folder.Write("picked/new.jpg", "new cover") };
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => saver.SaveAsync(other, root, true, otherPending));
        // A 404 fails the whole save with a localized message giving the URL and the status.
        Assert.Equal(_localization.Format("WebImport.DownloadFailed", brokenUrl, 404), error.Message);
        // The recipe object is left untouched: no folder, no cover, and the step image is still
        // the URL.
        Assert.Equal((string.Empty, string.Empty, brokenUrl), (other.FolderPath, other.CoverImage, other.Steps[0].Image));
        // The staging folder is gone, and only the first recipe's folder remains.
        Assert.Equal(["gulas"], Directory.GetDirectories(root).Select(Path.GetFileName));

        var edited = new RecipeEditorSession(saved, false, "Main").WorkingRecipe;
        edited.Steps.Add(new RecipeStep { Id = 2, Image = brokenUrl });
        var filesBefore = Directory.GetFiles(recipeFolder);
        await Assert.ThrowsAsync<HttpRequestException>(() => saver.SaveAsync(edited, root, false, otherPending));
        Assert.Equal(("cover.jpg", brokenUrl), (edited.CoverImage, edited.Steps[1].Image));
        // The existing recipe keeps its old cover, and its folder holds exactly the files it had
        // before.
        Assert.Equal(filesBefore, Directory.GetFiles(recipeFolder));

        // A copy saved under a new id brings the source recipe's own files into its new folder.
        copy.Id = "gulas-copy";
        var copyPending = new RecipeEditorPendingMedia();
        // The copy's file references are relative to the source folder, so they are queued from
        // there.
        copyPending.AddSourceRecipeMedia(copy, copySession.OriginalSnapshot!.FolderPath);
        await saver.SaveAsync(copy, root, copySession.IsNewRecipe, copyPending);
        Assert.Equal(["cover image", "step image"], new[] { "cover.jpg", "gulas-step-1.png" }.Select(name => File.ReadAllText(Path.Combine(root, "gulas-copy", name))));
        // No warnings means every media reference in the copy resolved inside its new folder.
        Assert.False(new RecipeService(_localization).LoadAllRecipes(root).HasWarnings);
    }

    [Fact]
    public async Task RepairBringsExternalMediaIntoTheRecipeFolderAndReportsFailedRecipes()
    {
        using var folder = new TestFolder();
        await using var server = new TestWebServer();
        server.Files["/img/step.png"] = "web image";
        server.Files["/img/truncated.jpg"] = "part of an image";
        var recipes = new RecipeService(_localization);
        var broken = RecipeLibraryTests.CreateRecipe(folder.Combine("broken"), "Broken");
        broken.Steps[0].Image = server.Url("/img/truncated.jpg");
        var good = RecipeLibraryTests.CreateRecipe(folder.Combine("good"), "Good");
        good.SourceUrl = server.Url("/recipe-page");
        good.CoverImage = folder.Write("elsewhere/photo.jpg", "local image");
        good.Steps[0].Image = server.Url("/img/step.png");
        var missing = RecipeLibraryTests.CreateRecipe(folder.Combine("missing"), "Missing");
        missing.CoverImage = folder.Combine("elsewhere", "gone.jpg");
        foreach (var recipe in new[] { broken, good, missing })
            recipes.SaveRecipe(recipe);

        var result = await new RecipeMediaRepairService(recipes, server.CreateClient(), _localization)
            .RepairAsync(recipes.LoadAllRecipes(folder.Path).MediaRepairIssues);

        // Only Good is repaired, with its local cover and its web step image; Broken and Missing
        // both fail.
        Assert.Equal((1, 2), (result.RepairedRecipes, result.RepairedMedia));
        Assert.Equal(["Broken", "Missing"], result.Errors.Select(x => x.RecipeTitle));
        // Missing fails because its cover source no longer exists.
        Assert.Equal(_localization.Format("MediaRepair.SourceMissing", missing.CoverImage), result.Errors[1].Message);
        // A failed recipe leaves no partial files in its media folder.
        Assert.Empty(Directory.GetFiles(folder.Combine("broken", "media")));
        var reloaded = recipes.LoadAllRecipes(folder.Path);
        // Failed recipes still show up as repair issues on the next load.
        Assert.Equal(["Broken", "Missing"], reloaded.MediaRepairIssues.Select(x => x.Recipe.Title));
        var repaired = reloaded.Recipes.Single(x => x.Title == "Good");
        // Repaired references become relative paths under media/.
        Assert.Equal(("media/photo.jpg", "media/step.png"), (repaired.CoverImage, repaired.Steps[0].Image));
        Assert.Equal("web image", File.ReadAllText(folder.Combine("good", "media", "step.png")));
        // The download sends the recipe's SourceUrl as the Referer.
        Assert.Equal(good.SourceUrl, server.Referers["/img/step.png"]);
    }
}
