using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class WebRecipeImportTests
{
    private readonly LocalizationService _localization = new();

    public WebRecipeImportTests()
    {
        _localization.SetLanguage("en");
    }

    [Fact]
    public async Task PaleoSnadnoPageIsReadFromItsMicrodata()
    {
        await using var server = new TestWebServer();
        server.Files["/recept"] = """
            <html><head><meta property="og:title" content="Og"><meta property="og:image" content="https://img.test/cover.jpg">
            <meta name="description" content="Rychlé &amp; snadné"></head><body>
            <h1 itemprop="name">Kuřecí
              kari</h1><span itemprop="author">Jana Nováková</span>
            <meta itemprop="recipeCategory" content="Hlavní jídla, Paleo"><meta itemprop="keywords" content="kari,kuře, kari">
            <span itemprop="recipeYield" content="4">4 porce</span>
            <p class="product-entry ingredient" itemprop="recipeIngredient">• 1,5 kg <b>kuřecích</b> stehen</p>
            <p itemprop="recipeIngredient" class="product-entry ingredient">1/2 lžičky soli</p>
            <p class="product-entry ingredient" itemprop="recipeIngredient">2 cibule</p>
            <p class="product-entry ingredient" itemprop="recipeIngredient">sůl podle chuti</p>
            <p class="product-entry instruction" itemprop="recipeInstructions">1. Maso nakrájejte.</p>
            <p class="product-entry instruction" itemprop="recipeInstructions">2) Podlijte vodou.</p>
            <iframe src="//video.test/embed/1"></iframe></body></html>
            """;
        // The page is served locally, but the URL keeps the site's host name.
        var url = server.Url("/recept", "www.paleosnadno.test");

        var recipe = await new WebRecipeImportService(server.CreateClient(), _localization).ImportAsync(url);

        // The title comes from the h1, not og:title: its line break collapses to one space, and
        // the id is its slug without diacritics. The &amp; in the description is decoded, and
        // servings 4 come from the recipeYield content attribute.
        Assert.Equal(("kureci-kari", "Kuřecí kari", "Rychlé & snadné", "Jana Nováková", 4), (recipe.Id, recipe.Title, recipe.Description, recipe.Author, recipe.Servings));
        Assert.Equal((url, "web", "https://img.test/cover.jpg"), (recipe.SourceUrl, recipe.SourceType, recipe.CoverImage));
        // The category list is split at commas. The repeated kari is dropped from the tags, and
        // the spaces are trimmed.
        Assert.Equal(["Hlavní jídla", "Paleo"], recipe.Categories);
        Assert.Equal(["kari", "kuře"], recipe.Tags);
        // "1,5 kg" becomes 1.5 kg and "1/2 lžičky" becomes 0.5 lžičky. Bullets and inner tags are
        // removed. A line with no number gets amount 0, no unit and the whole line as its name.
        // Each id is the slug of the name.
        Assert.Equal(
            [("kurecich-stehen", 1.5, "kg", "kuřecích stehen"), ("soli", 0.5, "lžičky", "soli"), ("cibule", 2, "", "cibule"), ("sul-podle-chuti", 0, "", "sůl podle chuti")],
            recipe.Ingredients.Select(x => (x.Id, x.Amount, x.Unit, x.Name)));
        // The leading "1." and "2)" are removed and the titles become Step n. The
        // protocol-relative iframe source gets http: and is attached to the first step only.
        Assert.Equal(
            [("Step 1", "Maso nakrájejte.", "http://video.test/embed/1"), ("Step 2", "Podlijte vodou.", "")],
            recipe.Steps.Select(x => (x.Title, x.TextTemplate, x.Video)));
    }

    [Fact]
    public async Task VarimeSMozkemPageIsReadFromItsMarkup()
    {
        await using var server = new TestWebServer();
        server.Files["/recept/bramboraky"] = """
            <html><head><title>Bramboráky | Vaříme</title><meta content="Petr" name="author"><meta property="og:description" content="Křupavé">
            <script>var text = "12 porcí";</script></head><body>
            <a href="/c/prilohy" rel="category tag">Přílohy</a> <a href="/t/x" rel="tag">Rychlé</a>
            <div>Pro <strong>4</strong> osoby</div>
            <p class="ingredient-item-name">500 g brambor</p><p class="ingredient-item-name">3 ks &#9733;</p>
            <ol><li class="direction-step">Nastrouhejte <img src="img/step1.jpg"> brambory.</li>
            <li class="direction-step"><img src="https://cdn.test/only-image.jpg"></li><li class="direction-step">Smažte.</li></ol></body></html>
            """;
        var url = server.Url("/recept/bramboraky", "varimesmozkem.test");

        var recipe = await new WebRecipeImportService(server.CreateClient(), _localization).ImportAsync(url);

        // The whole title element, pipe included, becomes the title, and its slug is
        // bramboraky-varime. Servings 4 come from "Pro 4 osoby", not from "12 porcí" inside the
        // script.
        Assert.Equal(("bramboraky-varime", "Bramboráky | Vaříme", "Křupavé", "Petr", 4), (recipe.Id, recipe.Title, recipe.Description, recipe.Author, recipe.Servings));
        // Only the rel="category tag" link becomes a category; the plain rel="tag" link Rychlé
        // does not.
        Assert.Equal(["Přílohy"], recipe.Categories);
        // The page's tag link does not appear; the tags are just the two fixed values shown.
        Assert.Equal(["import", "Vaříme s Mozkem"], recipe.Tags);
        // &#9733; is decoded to ★. Its slug is empty, so the id falls back to the position,
        // ingredient-2.
        Assert.Equal([("brambor", 500, "g", "brambor"), ("ingredient-2", 3, "ks", "★")], recipe.Ingredients.Select(x => (x.Id, x.Amount, x.Unit, x.Name)));
        // The relative img src is resolved against the page URL, so /recept/bramboraky gives
        // /recept/img/step1.jpg, and the image leaves the step text. The step holding only an
        // image does not appear, so two steps remain.
        Assert.Equal(
            [("Nastrouhejte brambory.", server.Url("/recept/img/step1.jpg", "varimesmozkem.test")), ("Smažte.", "")],
            recipe.Steps.Select(x => (x.TextTemplate, x.Image)));
    }

    [Fact]
    public async Task PageWithoutSiteMarkupIsReadFromJsonLdElseFailsWithLocalizedErrors()
    {
        await using var server = new TestWebServer();
        // The first script is broken JSON and the second hides the Recipe in an @graph beside a
        // WebPage, so parsing must get past both.
        server.Files["/json-ld"] = """
            <script type="application/ld+json">{ broken</script>
            <script type='application/ld+json'>{"@context": "https://schema.org", "@graph": [{"@type": "WebPage", "name": "Page"},
              {"@type": ["Recipe"], "name": "Palačinky", "author": [{"@type": "Person", "name": "Eva"}], "recipeCategory": "Dezerty",
               "keywords": "sladké, rychlé", "recipeYield": ["4", "4 porce"], "image": {"@type": "ImageObject", "url": "/img/p.jpg"},
               "recipeIngredient": ["250 ml mléka", "2 vejce"],
               "recipeInstructions": [{"@type": "HowToSection", "name": "Těsto", "itemListElement": [{"@type": "HowToStep", "text": "Smíchejte &amp; nechte odpočinout."}]},
                 {"@type": "HowToStep", "name": "x", "text": "Usmažte."}]}]}</script>
            """;
        server.Files["/plain"] = "<html><title>Nic</title><p>2 vejce</p></html>";
        var importer = new WebRecipeImportService(server.CreateClient(), _localization);

        var recipe = await importer.ImportAsync(server.Url("/json-ld", "paleosnadno.test"));

        // The author is the first Person's name, and servings 4 come from the first recipeYield
        // value.
        Assert.Equal(("palacinky", "Palačinky", "Eva", 4, "web"), (recipe.Id, recipe.Title, recipe.Author, recipe.Servings, recipe.SourceType));
        // The relative image URL is resolved against the page URL.
        Assert.Equal(server.Url("/img/p.jpg", "paleosnadno.test"), recipe.CoverImage);
        Assert.Equal(["Dezerty"], recipe.Categories);
        // Tags come back as rychlé then sladké, the reverse of the keywords order.
        Assert.Equal(["rychlé", "sladké"], recipe.Tags);
        Assert.Equal([(250, "ml", "mléka"), (2, "", "vejce")], recipe.Ingredients.Select(x => (x.Amount, x.Unit, x.Name)));
        // The HowToSection's inner step is flattened with &amp; decoded, and the step named x
        // contributes only its text.
        Assert.Equal(["Smíchejte & nechte odpočinout.", "Usmažte."], recipe.Steps.Select(x => x.TextTemplate));

        // A page with a title and a line such as "2 vejce" but no recipe markup fails with the
        // localized no-recipe message.
        var noRecipe = await Assert.ThrowsAsync<InvalidDataException>(() => importer.ImportAsync(server.Url("/plain")));
        Assert.Equal(_localization.Get("WebImport.NoRecipe"), noRecipe.Message);
        // An ftp URL is rejected with the localized invalid-URL message as an ArgumentException.
        var invalid = await Assert.ThrowsAsync<ArgumentException>(() => importer.ImportAsync("ftp://127.0.0.1/recipe"));
        Assert.Equal(_localization.Get("WebImport.InvalidUrl"), invalid.Message);
        // A 404 turns into an HttpRequestException whose message holds the URL and the status
        // code.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => importer.ImportAsync(server.Url("/missing")));
        Assert.Equal(_localization.Format("WebImport.DownloadFailed", server.Url("/missing"), 404), missing.Message);
    }
}
