/*
 * Runs the app's recipe website over real HTTP on a free local port. The tests cover listing and
 * filters, detail and cooking pages, media and assets, the login flow, the start and stop life
 * cycle, and password hashing. CreateServer saves an AppSettings file that enables the server and
 * points it at the folder's recipes, and StartAsync applies that file and requires Running.
 * Requests go through CreateClient, so every redirect can be checked, and the cookie a login sets
 * is sent with later requests. Small regex helpers read titles, 24-hex-digit recipe keys and
 * Location headers out of responses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo.Tests;

public class RecipeWebServerTests
{
    private readonly LocalizationService _localization = new();

    public RecipeWebServerTests()
    {
        _localization.SetLanguage("en");
    }

    [Fact]
    public async Task WebsiteListsFiltersAndRendersShownRecipesWithTheirMedia()
    {
        using var folder = new TestFolder();
        var recipes = new RecipeService(_localization);
        // With no title argument, CreateRecipe gives the recipe the title the pages later show as
        // Pancakes.
        var pancakes = RecipeLibraryTests.CreateRecipe(folder.Combine("recipes", "pancakes"));
        pancakes.CoverImage = "cover.png";
        var cover = folder.Write("recipes/pancakes/cover.png", "png bytes");
        var goulash = RecipeLibraryTests.CreateRecipe(folder.Combine("recipes", "goulash"), "Goulash");
        goulash.IsFavorite = true;
        goulash.Categories = ["Dinner"];
        goulash.CoverImage = "https://img.example/goulash.jpg";
        var hidden = RecipeLibraryTests.CreateRecipe(folder.Combine("recipes", "hidden"), "Hidden");
        hidden.ShowOnWeb = false;
        // All three are saved before the server starts; Hidden has ShowOnWeb off and must never be
        // listed.
        foreach (var recipe in new[] { pancakes, goulash, hidden })
            recipes.SaveRecipe(recipe);
        var port = FreePort();
        await using var server = await StartAsync(folder, new WebServerSettings { HttpPort = port });
        using var client = CreateClient(port);

        // The home page lists exactly the two visible recipes, Goulash first.
        Assert.Equal(["Goulash", "Pancakes"], Titles(await client.GetStringAsync("/")));
        Assert.Equal(["Goulash"], Titles(await client.GetStringAsync("/?q=gou")));
        // category=breakfast selects Pancakes only, because Goulash's categories were replaced
        // with Dinner.
        Assert.Equal(["Pancakes"], Titles(await client.GetStringAsync("/?category=breakfast")));
        Assert.Equal(["Goulash"], Titles(await client.GetStringAsync("/?favorite=1")));
        // lang=cs switches the heading to the Czech text. An unsupported language such as de
        // leaves the html lang attribute at en.
        Assert.Contains($"<h1>{_localization.GetInLanguage("cs", "LocalWeb.Home.Title")}</h1>", await client.GetStringAsync("/?lang=cs"));
        Assert.Contains("<html lang=\"en\">", await client.GetStringAsync("/?lang=de"));

        // Keys are never computed here: each is read from the only recipe link on a page filtered
        // to one recipe.
        var pancakesKey = Key(await client.GetStringAsync("/?q=pan"));
        var goulashKey = Key(await client.GetStringAsync("/?q=gou"));
        var detail = await client.GetStringAsync($"/recipe/{pancakesKey}");
        Assert.Contains("<h1>Pancakes</h1>", detail);
        // The step's 90-second timer shows as "⏱ 2 min" on the detail page, and the ingredient
        // amount sits in a strong element with data-amount="200".
        Assert.Contains("<p>Mix 200 g flour with milk.</p><span class=\"timer\">⏱ 2 min</span>", detail);
        Assert.Contains("data-amount=\"200\">200</strong> g flour", detail);
        var cooking = await client.GetStringAsync($"/cook/{pancakesKey}");
        // Cooking mode carries the same timer as data-timer-seconds="90" and shows it as 01:30.
        Assert.Contains("data-timer-seconds=\"90\"><span class=\"eyebrow\">Step 1</span><h1>Mix</h1><p class=\"cook-text\">Mix 200 g flour with milk.</p>", cooking);
        Assert.Contains("data-timer-display>01:30</div>", cooking);
        // A key that matches no recipe gives 404 on both the detail and the cooking route.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/recipe/0123abcd")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/cook/0123abcd")).StatusCode);

        Assert.Equal("png bytes", await client.GetStringAsync($"/media/{pancakesKey}/cover"));
        // Goulash's cover is a remote URL, and its media route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/media/{goulashKey}/cover")).StatusCode);
        File.Delete(cover);
        // Once the file is deleted, the same route answers 404, so each media request looks at the
        // disk again.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/media/{pancakesKey}/cover")).StatusCode);
        Assert.Contains("[data-cook-next]", await client.GetStringAsync("/assets/app.js"));
        Assert.Contains("\"status\":\"ok\"", await client.GetStringAsync("/health"));
    }

    [Fact]
    public async Task LoginGuardsPagesUntilTheRightPasswordIsPostedWithItsToken()
    {
        using var folder = new TestFolder();
        var port = FreePort();
        await using var server = await StartAsync(folder, new WebServerSettings
        {
            HttpPort = port,
            RequireAuthentication = true,
            Username = "cook",
            PasswordHash = WebPasswordService.Hash("secret")
        });
        using var client = CreateClient(port);

        Assert.StartsWith($"http://127.0.0.1:{port}/login?", Location(await client.GetAsync("/")));
        // The antiforgery token is read from the login form's hidden input. The same client, which
        // holds the matching cookie, must post it back.
        var token = Regex.Match(await client.GetStringAsync("/login?lang=en"), "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        // A post with an empty token is refused with 400 even when the password is right.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/login", LoginForm(string.Empty, "secret"))).StatusCode);
        // A valid token with a wrong password redirects back to the login page with error=1, and
        // that page renders the error block.
        Assert.Equal("/login?lang=en&error=1", Location(await client.PostAsync("/login", LoginForm(token, "wrong"))));
        Assert.Contains("class=\"login-error\"", await client.GetStringAsync("/login?lang=en&error=1"));
        // The right password redirects home with the language kept, and the session cookie now
        // lets / show the logout form.
        Assert.Equal("/?lang=en", Location(await client.PostAsync("/login", LoginForm(token, "secret"))));
        Assert.Contains("class=\"logout-form\"", await client.GetStringAsync("/"));
        // Logout redirects to /login; after that, / is a redirect again.
        Assert.Equal("/login", Location(await client.PostAsync("/logout", null)));
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task StartupNeedsAutoStartStopLeavesStoppedAndABusyPortLeavesError()
    {
        using var folder = new TestFolder();
        var port = FreePort();
        await using var server = CreateServer(folder, new WebServerSettings { HttpPort = port, AutoStart = false });

        // With applicationStartup true, AutoStart false keeps the server stopped.
        await server.ApplyConfigurationAsync(applicationStartup: true);
        Assert.Equal(WebServerStatus.Stopped, server.Status);
        // Without the startup flag the server starts even though AutoStart is false.
        await server.ApplyConfigurationAsync();
        var address = NetworkAddressService.SelectLocalIpv4Address(string.Empty)?.ToString() ?? "127.0.0.1";
        Assert.Equal((WebServerState.Running, $"http://{address}:{port}/"), (server.Status.State, server.Status.Url));
        await server.StopAsync();
        Assert.Equal(WebServerStatus.Stopped, server.Status);

        // A listener on all interfaces holds the port, so the server cannot bind it.
        var blocker = new TcpListener(IPAddress.Any, port);
        blocker.Start();
        try
        {
            await server.ApplyConfigurationAsync();
            // A failed start reports Error with an empty URL and a non-empty message.
            Assert.Equal((WebServerState.Error, string.Empty), (server.Status.State, server.Status.Url));
            Assert.NotEmpty(server.Status.Message);
        }
        finally
        {
            // Stopping the listener in finally frees the port even when an assertion above fails.
            blocker.Stop();
        }
    }

    [Fact]
    public void PasswordHashesAreSaltedAndVerifyOnlyTheRightPassword()
    {
        var hash = WebPasswordService.Hash("secret");
        // The hash has four $-separated fields. Each malformed variant below breaks one of them:
        // the first becomes md5, the second 0, the third !!, or the last is empty. Assert.False
        // also fails if Verify throws.
        var parts = hash.Split('$');

        Assert.True(WebPasswordService.Verify("secret", hash));
        // Two hashes of the same password differ, so each hash carries its own salt.
        Assert.NotEqual(hash, WebPasswordService.Hash("secret"));
        // Verify is case-sensitive: "Secret" does not match a hash of "secret".
        Assert.False(WebPasswordService.Verify("Secret", hash));
        Assert.All(
            [string.Empty, "secret", $"md5${parts[1]}${parts[2]}${parts[3]}", $"{parts[0]}$0${parts[2]}${parts[3]}",
             $"{parts[0]}${parts[1]}$!!${parts[3]}", $"{parts[0]}${parts[1]}${parts[2]}$"],
            malformed => Assert.False(WebPasswordService.Verify("secret", malformed)));
    }

    /// <summary>
    /// IsEnabled is set on the caller's settings before saving, so every server here is enabled and
    /// reads from the folder's recipes subfolder.
    /// </summary>
    private RecipeWebServerService CreateServer(TestFolder folder, WebServerSettings web)
    {
        var settings = new AppSettingsService(folder.Combine("settings.json"));
        web.IsEnabled = true;
        settings.Save(new AppSettings { RecipesFolder = folder.Combine("recipes"), WebServer = web });
        return new RecipeWebServerService(settings, _localization);
    }

    private async Task<RecipeWebServerService> StartAsync(TestFolder folder, WebServerSettings web)
    {
        var server = CreateServer(folder, web);
        await server.ApplyConfigurationAsync();
        Assert.Equal(WebServerState.Running, server.Status.State);
        return server;
    }

    /// <summary>
    /// Redirects are not followed, so each test sees where the server sends it; cookies are kept.
    /// No proxy, so the requests go straight to 127.0.0.1.
    /// </summary>
    private static HttpClient CreateClient(int port) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

    /// <summary>
    /// Port 0 makes the system pick a free port. The listener is stopped at once so the server
    /// under test can bind that number.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The username is always cook, matching the settings of the login test.
    /// </summary>
    private static FormUrlEncodedContent LoginForm(string token, string password) => new(new Dictionary<string, string>
    {
        ["__RequestVerificationToken"] = token,
        ["lang"] = "en",
        ["username"] = "cook",
        ["password"] = password
    });

    /// <summary>
    /// Throws if the response has no Location header; every call site expects a redirect.
    /// </summary>
    private static string Location(HttpResponseMessage response) => response.Headers.Location!.OriginalString;

    /// <summary>
    /// Titles are read from each h2 with a lazy match, so each h2 yields one title.
    /// </summary>
    private static string[] Titles(string html) => [.. Regex.Matches(html, "<h2>(.*?)</h2>").Select(match => match.Groups[1].Value)];

    /// <summary>
    /// Only the first /recipe/ link counts, which is why callers filter the page to one recipe
    /// first.
    /// </summary>
    private static string Key(string html) => Regex.Match(html, "/recipe/([0-9a-f]{24})").Groups[1].Value;
}
