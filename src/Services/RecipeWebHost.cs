/*
 * Hosts an embedded ASP.NET Core web server that lets other devices on the network browse recipes,
 * open a recipe, follow a cooking view and stream recipe media. StartAsync builds the whole host
 * in one pass. It sets Kestrel on the configured port, persisted data protection keys,
 * antiforgery, cookie authentication and a security-header middleware, then maps the routes. The
 * page routes read from a RecipeWebCatalogService created for that start and return HTML from
 * RecipeWebPageRenderer. Status follows the lifecycle Starting, Running or Error, then Stopping
 * and Stopped. _application holds the one live host, and StopAsync and DisposeAsync release it.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using JaldeNo.Models;

namespace JaldeNo.Services;

public sealed class RecipeWebHost : IAsyncDisposable
{
    private readonly WebServerSettings _settings;
    private readonly string _recipesFolder;
    private readonly LocalizationService _localization;
    /// <summary>
    /// Set only after app.StartAsync succeeds, so a failed start leaves it null and a later
    /// StartAsync call builds a new host instead of returning early.
    /// </summary>
    private WebApplication? _application;

    /// <summary>
    /// Replaced with a new record on every transition; only the Stopping state keeps the previous
    /// address, port and message through a with-expression.
    /// </summary>
    public WebServerStatus Status { get; private set; } = WebServerStatus.Stopped;

    public RecipeWebHost(WebServerSettings settings, string recipesFolder, LocalizationService localization)
    {
        _settings = settings;
        _recipesFolder = recipesFolder;
        _localization = localization;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_application is not null)
        {
            return;
        }

        // The address is used only for the reported status, because Kestrel listens on every IP
        // below; with no matching interface it falls back to loopback, 127.0.0.1.
        var localAddress = NetworkAddressService.SelectLocalIpv4Address(_settings.NetworkInterfaceId)?.ToString()
            ?? IPAddress.Loopback.ToString();
        Status = new WebServerStatus(WebServerState.Starting, localAddress, _settings.HttpPort, string.Empty);

        // Declared outside the try so the catch block can dispose a host that was built but never
        // started.
        WebApplication? app = null;
        try
        {
            // Empty Args keeps the host from reading the desktop process's command line as
            // configuration.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(RecipeWebHost).Assembly.GetName().Name,
                Args = Array.Empty<string>()
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenAnyIP(_settings.HttpPort);
            });
            // Keys are written to a fixed folder so that auth cookies and antiforgery tokens stay
            // readable after the server is stopped and started again; the directory is created
            // first because the key store needs it to exist.
            var protectionFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorvivik Software", "JaldeNo", "web-data-protection");
            Directory.CreateDirectory(protectionFolder);
            builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(protectionFolder));
            builder.Services.AddAntiforgery();
            builder.Services
                .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
                .AddCookie(options =>
                {
                    options.Cookie.Name = "SRR.LocalWeb.Auth";
                    options.Cookie.HttpOnly = true;
                    options.Cookie.SameSite = SameSiteMode.Strict;
                    // SameAsRequest leaves the cookie without the Secure flag on plain HTTP, so
                    // sign-in works over the unencrypted local connection.
                    options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    options.LoginPath = "/login";
                    options.ExpireTimeSpan = TimeSpan.FromDays(30);
                    // With sliding expiration the 30-day cookie is reissued on a request made
                    // after more than half of its lifetime has passed, so a regular user stays
                    // signed in.
                    options.SlidingExpiration = true;
                });
            builder.Services.AddAuthorization();

            app = builder.Build();
            // One catalog and one text provider are shared by all handlers of this host instance.
            var catalog = new RecipeWebCatalogService(_recipesFolder, _localization);
            var texts = new WebTextProvider();
            // Registered before authentication so that redirects and auth challenges also get
            // these headers, and they are set before next() runs, while the response has not
            // started yet.
            app.Use(async (context, next) =>
            {
                context.Response.Headers.XContentTypeOptions = "nosniff";
                context.Response.Headers.XFrameOptions = "DENY";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers.ContentSecurityPolicy =
                    "default-src 'self'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'; img-src 'self' data:; media-src 'self'; style-src 'self'; script-src 'self'";
                context.Response.Headers.CacheControl = "no-store";
                await next().ConfigureAwait(false);
            });
            app.UseAuthentication();
            app.UseAuthorization();

            // Health and the static assets are never put behind authorization, so the login page
            // can load its styles and icon.
            app.MapGet("/health", () => Results.Json(new { status = "ok", server = _settings.FriendlyName }));
            app.MapGet("/app-icon.png", () => Asset("SRR.png", "image/png"));
            app.MapGet("/assets/app.css", () => Asset(Path.Combine("css", "app.css"), "text/css; charset=utf-8"));
            app.MapGet("/assets/ingredients.css", () => Asset(Path.Combine("css", "ingredients.css"), "text/css; charset=utf-8"));
            app.MapGet("/assets/cooking.css", () => Asset(Path.Combine("css", "cooking.css"), "text/css; charset=utf-8"));
            app.MapGet("/assets/auth.css", () => Asset(Path.Combine("css", "auth.css"), "text/css; charset=utf-8"));
            app.MapGet("/assets/app.js", () => Asset(Path.Combine("js", "app.js"), "application/javascript; charset=utf-8"));
            app.MapGet("/login", (HttpContext context, IAntiforgery antiforgery) =>
            {
                // Redirects home both when login is switched off and when the cookie already
                // authenticates the user.
                if (!_settings.RequireAuthentication || context.User.Identity?.IsAuthenticated == true)
                {
                    return Results.Redirect("/");
                }

                var text = texts.ForRequest(context.Request, _localization.CurrentLanguageCode);
                // GetAndStoreTokens also writes the antiforgery cookie; the returned request token
                // goes into the form so that the POST below can be validated.
                var token = antiforgery.GetAndStoreTokens(context).RequestToken ?? string.Empty;
                var failed = string.Equals((string?)context.Request.Query["error"], "1", StringComparison.Ordinal);
                return Results.Content(RecipeWebPageRenderer.Login(_settings.FriendlyName, text, _settings.Username, token, failed), "text/html; charset=utf-8");
            });
            app.MapPost("/login", async (HttpContext context, IAntiforgery antiforgery) =>
            {
                if (!_settings.RequireAuthentication)
                {
                    return Results.Redirect("/");
                }

                try
                {
                    // A missing or mismatched token ends the request with 400 before any
                    // credentials are read.
                    await antiforgery.ValidateRequestAsync(context).ConfigureAwait(false);
                }
                catch (AntiforgeryValidationException)
                {
                    return Results.BadRequest();
                }

                var form = await context.Request.ReadFormAsync().ConfigureAwait(false);
                // Any value other than exactly "cs" becomes "en", so the redirect URLs below only
                // ever carry one of two known languages.
                var language = form["lang"].ToString() == "cs" ? "cs" : "en";
                var username = form["username"].ToString();
                var password = form["password"].ToString();
                // The username match is ordinal and therefore case-sensitive; the password is
                // checked against the stored hash, and either mismatch redirects with error=1 and
                // the chosen language.
                if (!string.Equals(username, _settings.Username, StringComparison.Ordinal)
                    || !WebPasswordService.Verify(password, _settings.PasswordHash))
                {
                    return Results.Redirect($"/login?lang={language}&error=1");
                }

                // Passing the scheme as the authentication type makes the identity count as
                // authenticated; its only claim is the configured username.
                var identity = new ClaimsIdentity(
                    [new Claim(ClaimTypes.Name, _settings.Username)],
                    CookieAuthenticationDefaults.AuthenticationScheme);
                await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity)).ConfigureAwait(false);
                return Results.Redirect($"/?lang={language}");
            });
            app.MapPost("/logout", async (HttpContext context) =>
            {
                await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme).ConfigureAwait(false);
                return Results.Redirect("/login");
            });
            // Endpoint builders are kept so that authorization can be added to these four routes
            // further down.
            var pages = app.MapGet("/", (HttpContext context) =>
            {
                var text = texts.ForRequest(context.Request, _localization.CurrentLanguageCode);
                var query = context.Request.Query["q"].ToString();
                var category = context.Request.Query["category"].ToString();
                // The favorites filter is on only for the exact value "1".
                var favorites = string.Equals((string?)context.Request.Query["favorite"], "1", StringComparison.Ordinal);
                return Results.Content(RecipeWebPageRenderer.Home(_settings.FriendlyName, text, catalog.Browse(query, category, favorites), catalog.Categories(), query, category, favorites, _settings.RequireAuthentication), "text/html; charset=utf-8");
            });
            var detail = app.MapGet("/recipe/{key}", (HttpContext context, string key) =>
            {
                var text = texts.ForRequest(context.Request, _localization.CurrentLanguageCode);
                var recipe = catalog.Find(key);
                // An unknown key still renders a full HTML page, but with status 404.
                return recipe is null
                    ? Results.Content(RecipeWebPageRenderer.NotFound(_settings.FriendlyName, text, _settings.RequireAuthentication), "text/html; charset=utf-8", null, StatusCodes.Status404NotFound)
                    : Results.Content(RecipeWebPageRenderer.Detail(_settings.FriendlyName, text, recipe, _settings.RequireAuthentication), "text/html; charset=utf-8");
            });
            var cooking = app.MapGet("/cook/{key}", (HttpContext context, string key) =>
            {
                var text = texts.ForRequest(context.Request, _localization.CurrentLanguageCode);
                var recipe = catalog.Find(key);
                return recipe is null
                    ? Results.Content(RecipeWebPageRenderer.NotFound(_settings.FriendlyName, text, _settings.RequireAuthentication), "text/html; charset=utf-8", null, StatusCodes.Status404NotFound)
                    : Results.Content(RecipeWebPageRenderer.Cooking(_settings.FriendlyName, text, recipe, _settings.RequireAuthentication), "text/html; charset=utf-8");
            });
            var media = app.MapGet("/media/{key}/{mediaId}", (string key, string mediaId) =>
            {
                var recipe = catalog.Find(key);
                var fileName = recipe is null ? null : catalog.ResolveMedia(recipe, mediaId);
                // Returns 404 for an unknown recipe, an unresolved media id, or a file extension
                // missing from ContentTypes; for example "clip.MP4" matches ".mp4"
                // case-insensitively.
                if (fileName is null || !ContentTypes.TryGetValue(Path.GetExtension(fileName), out var contentType))
                {
                    return Results.NotFound();
                }

                // Range requests are enabled only for video types so that players can seek; images
                // are always sent whole.
                return Results.File(fileName, contentType, enableRangeProcessing: contentType.StartsWith("video/", StringComparison.Ordinal));
            });
            // When authentication is off, these routes are open to anyone who can reach the port.
            if (_settings.RequireAuthentication)
            {
                pages.RequireAuthorization();
                detail.RequireAuthorization();
                cooking.RequireAuthorization();
                media.RequireAuthorization();
            }

            await app.StartAsync(cancellationToken).ConfigureAwait(false);
            _application = app;
            Status = new WebServerStatus(WebServerState.Running, localAddress, _settings.HttpPort, string.Empty);
        }
        catch (Exception ex)
        {
            // The status keeps the exception message for display, and the exception is rethrown
            // after cleanup so the caller also sees the failure.
            Status = new WebServerStatus(WebServerState.Error, localAddress, _settings.HttpPort, ex.Message);
            // A host that was built but failed to start is disposed, so a retry leaks nothing.
            if (app is not null)
            {
                await app.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
    }

    public async Task StopAsync()
    {
        // Calling stop when nothing runs just resets Status, so repeated StopAsync or DisposeAsync
        // calls are harmless.
        if (_application is null)
        {
            Status = WebServerStatus.Stopped;
            return;
        }

        Status = Status with { State = WebServerState.Stopping };
        // The field is cleared before awaiting shutdown, and the finally block disposes the host
        // and sets Stopped even when StopAsync throws.
        var application = _application;
        _application = null;
        try
        {
            await application.StopAsync().ConfigureAwait(false);
        }
        finally
        {
            await application.DisposeAsync().ConfigureAwait(false);
            Status = WebServerStatus.Stopped;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private IResult Asset(string relativePath, string contentType)
    {
        // Only the app icon is read from the Assets folder; every other path resolves under
        // WebAssets, e.g. css/app.css becomes BaseDirectory/WebAssets/css/app.css, and a missing
        // file yields 404.
        var fileName = relativePath == "SRR.png"
            ? Path.Combine(AppContext.BaseDirectory, "Assets", relativePath)
            : Path.Combine(AppContext.BaseDirectory, "WebAssets", relativePath);
        return File.Exists(fileName)
            ? Results.File(fileName, contentType)
            : Results.NotFound();
    }

    /// <summary>
    /// Acts as the allow-list for media files; matching ignores case, and any extension not listed
    /// is answered with 404.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ContentTypes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".gif"] = "image/gif",
            [".webp"] = "image/webp",
            [".mp4"] = "video/mp4",
            [".webm"] = "video/webm",
            [".ogg"] = "video/ogg",
            [".mov"] = "video/quicktime",
            [".m4v"] = "video/x-m4v"
        };
}
