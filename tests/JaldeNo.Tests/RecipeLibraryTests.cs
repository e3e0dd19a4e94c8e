using System.Globalization;
using JaldeNo.Helpers;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class RecipeLibraryTests
{
    private readonly LocalizationService _localization = new();

    public RecipeLibraryTests()
    {
        _localization.SetLanguage("en");
    }

    /// <summary>
    /// Shared fixture: one flour ingredient and one 90-second step whose template uses the ref key
    /// mouka, bound to the ingredient id flour.
    /// </summary>
    internal static Recipe CreateRecipe(string folderPath, string title = "Pancakes") => new()
    {
        Id = RecipeDataHelper.Slugify(title),
        Title = title,
        Servings = 2,
        FolderPath = folderPath,
        Categories = ["Breakfast"],
        Ingredients = [new Ingredient { Id = "flour", Amount = 200, Unit = "g", Name = "flour" }],
        Steps =
        [
            new RecipeStep
            {
                Id = 1,
                Title = "Mix",
                TextTemplate = "Mix {mouka} with milk.",
                TimerSeconds = 90,
                IngredientRefs = [new IngredientRef { Key = "mouka", IngredientId = "flour" }]
            }
        ]
    };

    [Fact]
    public void SavedRecipeLoadsBackWithIdsAndRenderedSteps()
    {
        using var folder = new TestFolder();
        var service = new RecipeService(_localization);
        service.SaveRecipe(CreateRecipe(folder.Combine("pancakes")));

        var result = service.LoadAllRecipes(folder.Path);

        var recipe = Assert.Single(result.Recipes);
        // A clean save and load produces none of the four kinds of report.
        Assert.False(result.HasErrors || result.HasRecoveries || result.HasWarnings || result.HasMediaRepairIssues);
        Assert.Equal(("pancakes", "Pancakes", 2, 2), (recipe.Slug, recipe.Title, recipe.Servings, recipe.OriginalServings));
        Assert.Equal(Recipe.CurrentSchemaVersion, recipe.SchemaVersion);
        Assert.False(string.IsNullOrWhiteSpace(recipe.RecipeId));
        Assert.NotNull(recipe.CreatedUtc);
        Assert.Equal(["Breakfast"], recipe.Categories);
        Assert.Equal(200, recipe.Ingredients[0].OriginalAmount);
        Assert.Equal(90, recipe.Steps[0].TimerSeconds);
        // The {mouka} placeholder renders as the flour ingredient's display text.
        Assert.Equal("Mix 200 g flour with milk.", recipe.Steps[0].Text);
        // FolderPath comes back as a full path.
        Assert.Equal(Path.GetFullPath(folder.Combine("pancakes")), recipe.FolderPath);
    }

    [Fact]
    public void LoadingReportsBrokenFilesBackupsMissingMediaAndRepairableMedia()
    {
        using var folder = new TestFolder();
        var service = new RecipeService(_localization);
        // Unparsable JSON and a literal null both count as errors, not as recipes.
        folder.Write("broken/recipe.json", "{ not json");
        folder.Write("null/recipe.json", "null");
        var recovered = CreateRecipe(folder.Combine("recovered"), "Recovered");
        service.SaveRecipe(recovered);
        // Saving twice leaves something to recover from once recipe.json is corrupted; loading
        // then reports one recovery.
        service.SaveRecipe(recovered);
        File.WriteAllText(folder.Combine("recovered", "recipe.json"), "{ broken");
        var missing = CreateRecipe(folder.Combine("missing"), "Missing");
        // A relative image missing from the folder is a warning, not a repair issue.
        missing.Steps[0].Image = "step.jpg";
        service.SaveRecipe(missing);
        var external = CreateRecipe(folder.Combine("external"), "External");
        // An absolute path outside the recipe folder is repairable, while a web video is reported
        // neither as a warning nor as a repair issue.
        external.CoverImage = folder.Write("elsewhere/cover.jpg", "image");
        external.Steps[0].Video = "https://video.example/watch?v=1";
        service.SaveRecipe(external);
        // This staging folder yields neither a recipe nor an error.
        folder.Write(".srr-staging-1/recipe.json", "{ staging");

        var result = service.LoadAllRecipes(folder.Path);

        // Recipes come back sorted by title, and errors by path.
        Assert.Equal(["External", "Missing", "Recovered"], result.Recipes.Select(x => x.Title));
        Assert.Equal([Path.Combine("broken", "recipe.json"), Path.Combine("null", "recipe.json")],
            result.Errors.Select(error => Path.GetRelativePath(folder.Path, error.Path)));
        Assert.EndsWith(Path.Combine("recovered", "recipe.json"), Assert.Single(result.Recoveries).Path);
        Assert.Contains("step.jpg", Assert.Single(result.Warnings).Message);
        var issue = Assert.Single(result.MediaRepairIssues);
        Assert.Equal((RecipeMediaField.CoverImage, external.CoverImage, "External"), (issue.Field, issue.Reference, issue.Recipe.Title));
    }

    [Fact]
    public void ValidationReportsIssuesInOrderWithLocalizedTexts()
    {
        // An empty title gives an empty slug, so both the title and the id are reported missing.
        var recipe = CreateRecipe(string.Empty, string.Empty);
        // {salt} has no ref and the mouka ref goes unused; these issues follow the title and id
        // issues in this order.
        recipe.Steps[0].TextTemplate = "Add {salt}.";

        var issues = new RecipeValidationService(_localization).Validate(recipe, normalizeGeneratedValues: true);

        Assert.Equal(
        [
            _localization.Get("Editor.Validation.MissingTitle"),
            _localization.Get("Editor.Validation.MissingId"),
            _localization.Format("Editor.Validation.PlaceholderIssue", _localization.Format("Editor.Validation.StepLabel", 1, "Mix"), "salt"),
            _localization.Format("Editor.Validation.RefNotUsed", _localization.Format("Editor.Validation.StepLabel", 1, "Mix"), "mouka")
        ], issues.Select(issue => issue.Message));
        // A message starting with its key would mean the text had no translation.
        Assert.DoesNotContain(issues, issue => issue.Message.StartsWith("Editor.") || issue.Fix.StartsWith("Editor."));
    }

    [Fact]
    public void StaticWebCheckFindsBrokenLocalLinkAndSkipsExternal()
    {
        using var folder = new TestFolder();
        folder.Write("index.html", """<a href="recipes/soup.html">Soup</a><a href="https://example.org/">Out</a><img src="missing.png">""");
        folder.Write("recipes/soup.html", """<a href="../index.html">Home</a>""");

        var result = new StaticWebValidationService().Validate(folder.Path);

        // Two pages and three local references (link, back link, image); the external link is not
        // counted.
        Assert.Equal((2, 3), (result.PageCount, result.CheckedReferenceCount));
        Assert.Equal(new StaticWebValidationIssue("index.html", "missing.png"), Assert.Single(result.Issues));
    }

    [Fact]
    public void CzechFormsSlugsAndIngredientIdsFollowTheirRules()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("cs-CZ");
        var egg = new Ingredient { Name = "vejce", NameOne = "vejce", NameMany = "vajec", UnitFew = "kusy", Unit = "ks" };
        // One takes Unit and NameOne, three takes UnitFew, and five or 1.5 take NameMany; the
        // amount uses the culture's decimal comma.
        Assert.Equal("1 ks vejce", WithAmount(egg, 1));
        Assert.Equal("3 kusy vejce", WithAmount(egg, 3));
        Assert.Equal("5 ks vajec", WithAmount(egg, 5));
        Assert.Equal("1,5 ks vajec", WithAmount(egg, 1.5));

        // Diacritics are stripped, text is lowercased, punctuation is dropped and the ends are
        // trimmed.
        Assert.Equal("svickova-na-smetane", RecipeDataHelper.Slugify("  Svíčková na smetaně! "));
        Assert.Equal("a-b", RecipeDataHelper.Slugify("--A__b--"));
        // With nothing usable, the slug is empty.
        Assert.Equal(string.Empty, RecipeDataHelper.Slugify("?!"));

        var ingredients = new[] { "salt", "Salt", "salt-2", "SALT" }.Select(id => new Ingredient { Id = id }).ToList();
        RecipeDataHelper.EnsureUniqueIngredientIds(ingredients);
        // Ids clash regardless of case and are fixed in list order: Salt takes Salt-2, so the
        // later salt-2 becomes salt-2-2, and SALT skips to SALT-3.
        Assert.Equal(["salt", "Salt-2", "salt-2-2", "SALT-3"], ingredients.Select(x => x.Id));
    }

    [Fact]
    public void SettingsSurviveARestartAndTheLanguageFollowsThem()
    {
        using var folder = new TestFolder();
        var path = folder.Combine("settings", "settings.json");
        var first = new AppSettingsService(path);
        // A missing settings file gives the Documents default folder.
        Assert.Equal(first.DefaultRecipesFolder, first.Current.RecipesFolder);

        var saved = new AppSettings { RecipesFolder = folder.Path, PreferredLanguage = "cs", WebServer = new WebServerSettings { HttpPort = 5123 } };
        first.Save(saved);
        var restarted = new AppSettingsService(path);

        // Save keeps the given instance as Current.
        Assert.Same(saved, first.Current);
        Assert.Equal((folder.Path, "cs", 5123), (restarted.Current.RecipesFolder, restarted.Current.PreferredLanguage, restarted.Current.WebServer.HttpPort));
        var localization = new LocalizationService();
        localization.SetLanguage(restarted.Current.PreferredLanguage);
        Assert.Equal(("cs", "Ostatní"), (localization.CurrentLanguageCode, localization.Get("Recipe.Other")));
        // An unknown key comes back as itself, and an unsupported language falls back to English.
        Assert.Equal("Missing.Key", localization.Get("Missing.Key"));
        localization.SetLanguage("de");
        Assert.Equal("en", localization.CurrentLanguageCode);
    }

    private static string WithAmount(Ingredient ingredient, double amount)
    {
        ingredient.Amount = amount;
        return ingredient.DisplayText;
    }
}
