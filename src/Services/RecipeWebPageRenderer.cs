/*
 * Builds complete HTML pages for the local recipe site as strings: a filterable recipe list, a
 * recipe detail page, a step-by-step cooking view, a not-found page and a login form. Each public
 * method appends markup to a StringBuilder, passing every dynamic value through E. It then hands
 * the body to Layout, which adds the language-switch state and an optional logout form before
 * RecipeWebLayoutRenderer produces the final document. The detail and cooking pages share
 * AppendIngredientChecklist, so their ingredient markup and data attributes match. Links and forms
 * carry text.Language so navigation keeps the chosen language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// Renders recipe web documents.
/// All user, file, and imported text is HTML-encoded before it reaches the browser.
/// </summary>
public static class RecipeWebPageRenderer
{
    /// <summary>
    /// Renders the list page from recipes as given; this method never filters, it only echoes
    /// search, category and favoritesOnly back into the form. recipes.Count feeds the hero counter,
    /// so the counter shows how many entries were passed in, not the library size.
    /// </summary>
    public static string Home(string serverName, WebText text, IReadOnlyList<WebRecipeEntry> recipes, IReadOnlyList<string> categories, string search, string category, bool favoritesOnly, bool showLogout = false)
    {
        var body = new StringBuilder();
        body.Append("<section class=\"hero\"><div><span class=\"eyebrow\">")
            .Append(E(text.Get("LocalWeb.Home.Eyebrow")))
            .Append("</span><h1>")
            .Append(E(text.Get("LocalWeb.Home.Title")))
            .Append("</h1><p>")
            .Append(E(text.Get("LocalWeb.Home.Description")))
            .Append("</p></div><div class=\"count\">")
            .Append(recipes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("<small>")
            .Append(E(text.Get("LocalWeb.Home.RecipeCount")))
            .Append("</small></div></section>");

        // The filter form submits by GET with a hidden lang field, so applying filters keeps the
        // current language in the query string next to q, favorite and category.
        body.Append("<form class=\"filters\" method=\"get\"><input type=\"hidden\" name=\"lang\" value=\"")
            .Append(E(text.Language))
            .Append("\">");
        body.Append("<label>").Append(E(text.Get("LocalWeb.Search"))).Append("<input name=\"q\" value=\"")
            .Append(E(search))
            .Append("\" placeholder=\"")
            .Append(E(text.Get("LocalWeb.Search.Placeholder")))
            .Append("\"></label>");
        // The value 1 matches the favorite=1 parameter that BuildHomeLanguagePath writes; an
        // unchecked box sends no favorite parameter at all.
        body.Append("<label class=\"favorite-filter\"><input type=\"checkbox\" name=\"favorite\" value=\"1\"")
            .Append(favoritesOnly ? " checked" : string.Empty)
            .Append("><span aria-hidden=\"true\">★</span> ")
            .Append(E(text.Get("LocalWeb.FavoritesOnly")))
            .Append("</label>");
        // The first option has an empty value, meaning no category filter; BuildHomeLanguagePath
        // likewise drops a blank category.
        body.Append("<label>").Append(E(text.Get("LocalWeb.Category"))).Append("<select name=\"category\"><option value=\"\">")
            .Append(E(text.Get("LocalWeb.Category.All")))
            .Append("</option>");
        foreach (var item in categories)
        {
            // Selection compares case-insensitively under the current culture, so a current
            // category of "soups" selects the "Soups" option; if several items match, each is
            // marked selected.
            body.Append("<option value=\"").Append(E(item)).Append("\"")
                .Append(string.Equals(item, category, StringComparison.CurrentCultureIgnoreCase) ? " selected" : "")
                .Append(">")
                .Append(E(item))
                .Append("</option>");
        }
        body.Append("</select></label><button type=\"submit\">")
            .Append(E(text.Get("LocalWeb.Filter")))
            .Append("</button></form>");

        if (recipes.Count == 0)
        {
            body.Append("<div class=\"empty\"><h2>")
                .Append(E(text.Get("LocalWeb.Empty.Title")))
                .Append("</h2><p>")
                .Append(E(text.Get("LocalWeb.Empty.Description")))
                .Append("</p></div>");
        }
        else
        {
            body.Append("<section class=\"cards\">");
            foreach (var entry in recipes)
            {
                var recipe = entry.Recipe;
                    // Each card is one anchor wrapping image, title, description and tags,
                    // pointing at the detail route for entry.Key in the current language.
                    body.Append("<a class=\"card\" href=\"/recipe/")
                        .Append(E(entry.Key))
                        .Append("?lang=")
                        .Append(E(text.Language))
                        .Append("\">");
                // The cover is always requested through /media/{key}/cover, never by its stored
                // path; here only whether CoverImage is non-blank decides between image and
                // placeholder.
                if (!string.IsNullOrWhiteSpace(recipe.CoverImage))
                {
                    body.Append("<img loading=\"lazy\" src=\"/media/").Append(E(entry.Key)).Append("/cover\" alt=\"\">");
                }
                else
                {
                    // The same localized text fills both aria-label and title, so screen readers
                    // and hover tooltips say the same thing.
                    body.Append("<div class=\"image-placeholder\" role=\"img\" aria-label=\"")
                        .Append(E(text.Get("LocalWeb.ImageMissing")))
                        .Append("\" title=\"")
                        .Append(E(text.Get("LocalWeb.ImageMissing")))
                        .Append("\">🍲</div>");
                }
                body.Append("<div class=\"card-body\"><div class=\"card-title\">");
                body.Append("<h2>").Append(E(recipe.Title)).Append("</h2>");
                if (recipe.IsFavorite)
                {
                    body.Append("<span class=\"favorite\" title=\"")
                        .Append(E(text.Get("LocalWeb.Favorite")))
                        .Append("\">★</span>");
                }
                body.Append("</div><p>")
                    .Append(E(recipe.Description))
                    .Append("</p><div class=\"tags\">");
                // Cards show at most the first three categories; the detail page lists all of
                // them.
                foreach (var itemCategory in recipe.Categories.Take(3))
                {
                    body.Append("<span>").Append(E(itemCategory)).Append("</span>");
                }
                body.Append("</div></div></a>");
            }
            body.Append("</section>");
        }

        // The current filters become the language path, so switching language keeps the search;
        // for example search "pho soup" with favorites on gives "/?q=pho%20soup&favorite=1".
        return Layout(serverName, text, text.Get("LocalWeb.Home.Title"), body.ToString(), BuildHomeLanguagePath(search, category, favoritesOnly), showLogout);
    }

    public static string Detail(string serverName, WebText text, WebRecipeEntry entry, bool showLogout = false)
    {
        var recipe = entry.Recipe;
        var body = new StringBuilder();
        body.Append("<a class=\"back\" href=\"/?lang=")
            .Append(E(text.Language))
            .Append("\">← ")
            .Append(E(text.Get("LocalWeb.Back")))
            .Append("</a>");
        body.Append("<article class=\"detail\"><section class=\"detail-head\"><div><div class=\"tags\">");
        foreach (var itemCategory in recipe.Categories)
        {
            body.Append("<span>").Append(E(itemCategory)).Append("</span>");
        }
        body.Append("</div><h1>").Append(E(recipe.Title)).Append("</h1>")
            .Append("<p>").Append(E(recipe.Description)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(recipe.Author))
        {
            body.Append("<p class=\"muted\">")
                .Append(E(text.Get("LocalWeb.Author")))
                .Append(": ")
                .Append(E(recipe.Author))
                .Append("</p>");
        }
        // The cook-start button leads to /cook/{key}, the page built by Cooking, keeping the
        // language.
        body.Append("<p><a class=\"button cook-start\" href=\"/cook/")
            .Append(E(entry.Key))
            .Append("?lang=")
            .Append(E(text.Language))
            .Append("\">")
            .Append(E(text.Get("LocalWeb.Cook.Start")))
            .Append("</a></p>");
        body.Append("</div>");
        // Same cover rule as the cards, but without lazy loading because the image sits at the top
        // of the page.
        if (!string.IsNullOrWhiteSpace(recipe.CoverImage))
        {
            body.Append("<img src=\"/media/").Append(E(entry.Key)).Append("/cover\" alt=\"\">");
        }
        else
        {
            body.Append("<div class=\"image-placeholder\" role=\"img\" aria-label=\"")
                .Append(E(text.Get("LocalWeb.ImageMissing")))
                .Append("\" title=\"")
                .Append(E(text.Get("LocalWeb.ImageMissing")))
                .Append("\">🍲</div>");
        }
        body.Append("</section>");

        // Servings of zero or below are shown as 1. The same number goes into value and
        // data-original, so the starting count stays recorded after the field is edited; invariant
        // culture keeps the number input parseable in any locale.
        body.Append("<section class=\"servings\"><label>")
            .Append(E(text.Get("LocalWeb.Servings")))
            .Append(" <input id=\"servings\" type=\"number\" min=\"1\" max=\"999\" value=\"")
            .Append(Math.Max(1, recipe.Servings).ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("\" data-original=\"")
            .Append(Math.Max(1, recipe.Servings).ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("\"></label></section>");

        body.Append("<section><h2>").Append(E(text.Get("LocalWeb.Ingredients"))).Append("</h2>");
        // Ingredients come from the shared checklist builder, keyed by entry.Key.
        AppendIngredientChecklist(body, recipe, entry.Key, text);
        body.Append("</section><section>");
        body.Append("<h2>").Append(E(text.Get("LocalWeb.Steps"))).Append("</h2><div class=\"steps\">");
        // The visible step number is the 1-based list position, independent of step.Id.
        for (var i = 0; i < recipe.Steps.Count; i++)
        {
            var step = recipe.Steps[i];
            body.Append("<article class=\"step\"><div class=\"step-number\">")
                .Append((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("</div><div><h3>")
                .Append(E(step.Title))
                .Append("</h3><p>")
                .Append(E(step.RenderedText))
                .Append("</p>");
            // The pattern "is > 0" is false for null, zero and negatives, so only positive timers
            // get a badge.
            if (step.TimerSeconds is > 0)
            {
                body.Append("<span class=\"timer\">⏱ ")
                    .Append(E(FormatTime(step.TimerSeconds.Value, text)))
                    .Append("</span>");
            }
            if (!string.IsNullOrWhiteSpace(step.Image))
            {
                // Step images are addressed by step.Id, not by list position.
                body.Append("<img src=\"/media/").Append(E(entry.Key)).Append("/step-")
                    .Append(step.Id)
                    .Append("-image\" alt=\"\">");
            }
            // A video link appears only when RecipePathResolver.IsExternalWebUrl accepts the
            // value; it opens in a new tab, and noopener noreferrer gives that tab no
            // window.opener handle and no referrer.
            if (RecipePathResolver.IsExternalWebUrl(step.Video))
            {
                body.Append("<p><a class=\"button\" target=\"_blank\" rel=\"noopener noreferrer\" href=\"")
                    .Append(E(step.Video))
                    .Append("\">")
                    .Append(E(text.Get("LocalWeb.Video.Open")))
                    .Append("</a></p>");
            }
            body.Append("</div></article>");
        }
        body.Append("</div></section></article>");
        // The language path is "/recipe/" plus the key, so switching language reloads this same
        // recipe.
        return Layout(serverName, text, recipe.Title, body.ToString(), "/recipe/" + entry.Key, showLogout);
    }

    /// <summary>
    /// Renders every step up front as its own section, visible or hidden, with navigation buttons
    /// after them; no step count is carried in the URL.
    /// </summary>
    public static string Cooking(string serverName, WebText text, WebRecipeEntry entry, bool showLogout = false)
    {
        var recipe = entry.Recipe;
        var body = new StringBuilder();
        // data-cook-key ties the page to the recipe. The counter starts at 1 over Steps.Count, so
        // a recipe with no steps reads "1 / 0".
        body.Append("<div class=\"cook-page\" data-cook-key=\"")
            .Append(E(entry.Key))
            .Append("\"><div class=\"cook-top\"><a class=\"back\" href=\"/recipe/")
            .Append(E(entry.Key))
            .Append("?lang=")
            .Append(E(text.Language))
            .Append("\">← ")
            .Append(E(text.Get("LocalWeb.Cook.Back")))
            .Append("</a><div><strong>")
            .Append(E(recipe.Title))
            .Append("</strong><span><b id=\"cook-current\">1</b> / ")
            .Append(recipe.Steps.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append("</span></div></div>");

        // Ingredients sit in a collapsible details element; the servings input reuses id
        // "servings" with the same clamp to at least 1 as the detail page.
        body.Append("<details class=\"cook-ingredients\"><summary>")
            .Append(E(text.Get("LocalWeb.Cook.ShowIngredients")))
            .Append("</summary><label class=\"cook-servings\">")
            .Append(E(text.Get("LocalWeb.Servings")))
            .Append(" <input id=\"servings\" type=\"number\" min=\"1\" max=\"999\" value=\"")
            .Append(Math.Max(1, recipe.Servings))
            .Append("\" data-original=\"")
            .Append(Math.Max(1, recipe.Servings))
            .Append("\"></label>");
        AppendIngredientChecklist(body, recipe, entry.Key, text);
        body.Append("</details>");

        body.Append("<main class=\"cook-steps\">");
        for (var i = 0; i < recipe.Steps.Count; i++)
        {
            var step = recipe.Steps[i];
            // data-step is the zero-based index while the label shows i + 1. data-timer-seconds is
            // 0 for a null or negative timer, and every step after the first starts with the
            // hidden attribute.
            body.Append("<section class=\"cook-step\" data-step=\"")
                .Append(i)
                .Append("\" data-timer-seconds=\"")
                .Append(Math.Max(0, step.TimerSeconds ?? 0))
                .Append("\"")
                .Append(i == 0 ? string.Empty : " hidden")
                .Append("><span class=\"eyebrow\">")
                .Append(E(text.Get("LocalWeb.Cook.Step")))
                .Append(" ")
                .Append(i + 1)
                .Append("</span><h1>")
                .Append(E(step.Title))
                .Append("</h1><p class=\"cook-text\">")
                .Append(E(step.RenderedText))
                .Append("</p>");
            if (!string.IsNullOrWhiteSpace(step.Image))
            {
                body.Append("<img src=\"/media/").Append(E(entry.Key)).Append("/step-")
                    .Append(step.Id)
                    .Append("-image\" alt=\"\">");
            }
            if (RecipePathResolver.IsExternalWebUrl(step.Video))
            {
                body.Append("<p><a class=\"button\" target=\"_blank\" rel=\"noopener noreferrer\" href=\"")
                    .Append(E(step.Video))
                    .Append("\">")
                    .Append(E(text.Get("LocalWeb.Video.Open")))
                    .Append("</a></p>");
            }
            // The timer block starts showing the full duration as mm:ss; its three buttons carry
            // no behaviour in this markup beyond their data- attributes.
            if (step.TimerSeconds is > 0)
            {
                body.Append("<div class=\"cook-timer\"><div class=\"timer-display\" data-timer-display>")
                    .Append(E(FormatClock(step.TimerSeconds.Value)))
                    .Append("</div><div><button type=\"button\" data-timer-start>")
                    .Append(E(text.Get("LocalWeb.Cook.TimerStart")))
                    .Append("</button><button type=\"button\" data-timer-pause>")
                    .Append(E(text.Get("LocalWeb.Cook.TimerPause")))
                    .Append("</button><button type=\"button\" data-timer-reset>")
                    .Append(E(text.Get("LocalWeb.Cook.TimerReset")))
                    .Append("</button></div></div>");
            }
            body.Append("</section>");
        }
        // With no steps the loop emits nothing, so this notice fills the main area; the navigation
        // bar below is still rendered.
        if (recipe.Steps.Count == 0)
        {
            body.Append("<section class=\"empty\"><h1>")
                .Append(E(text.Get("LocalWeb.Cook.NoSteps")))
                .Append("</h1></section>");
        }
        // The complete button carries both labels in data-label-complete and data-label-completed,
        // and starts out showing the "complete" label.
        body.Append("</main><nav class=\"cook-nav\"><button type=\"button\" data-cook-prev>← ")
            .Append(E(text.Get("LocalWeb.Cook.Previous")))
            .Append("</button><button class=\"complete\" type=\"button\" data-cook-complete data-label-complete=\"")
            .Append(E(text.Get("LocalWeb.Cook.Complete")))
            .Append("\" data-label-completed=\"")
            .Append(E(text.Get("LocalWeb.Cook.Completed")))
            .Append("\">")
            .Append(E(text.Get("LocalWeb.Cook.Complete")))
            .Append("</button><button type=\"button\" data-cook-next>")
            .Append(E(text.Get("LocalWeb.Cook.Next")))
            .Append(" →</button></nav></div>");
        return Layout(serverName, text, recipe.Title, body.ToString(), "/cook/" + entry.Key, showLogout);
    }

    /// <summary>
    /// The language path is "/", so switching language from a missing page lands on the home page.
    /// </summary>
    public static string NotFound(string serverName, WebText text, bool showLogout = false)
    {
        return Layout(serverName, text, text.Get("LocalWeb.NotFound.Title"), $"<div class=\"empty\"><h1>{E(text.Get("LocalWeb.NotFound.Title"))}</h1><p>{E(text.Get("LocalWeb.NotFound.Description"))}</p><a class=\"button\" href=\"/?lang={E(text.Language)}\">{E(text.Get("LocalWeb.Back"))}</a></div>", "/", showLogout);
    }
 
    /// <summary>
    /// antiforgeryToken is posted back in the hidden __RequestVerificationToken field. username is
    /// refilled after a failed attempt while the password field always renders empty, and the login
    /// page never shows the logout form.
    /// </summary>
    public static string Login(string serverName, WebText text, string username, string antiforgeryToken, bool hasError)
    {
        var body = new StringBuilder();
        body.Append("<section class=\"login-card\"><span class=\"eyebrow\">")
            .Append(E(text.Get("LocalWeb.Login.Eyebrow")))
            .Append("</span><h1>")
            .Append(E(text.Get("LocalWeb.Login.Title")))
            .Append("</h1><p>")
            .Append(E(text.Get("LocalWeb.Login.Description")))
            .Append("</p>");
        if (hasError)
        {
            body.Append("<p class=\"login-error\">")
                .Append(E(text.Get("LocalWeb.Login.Invalid")))
                .Append("</p>");
        }
        body.Append("<form class=\"login-form\" method=\"post\" action=\"/login\"><input type=\"hidden\" name=\"__RequestVerificationToken\" value=\"")
            .Append(E(antiforgeryToken))
            .Append("\"><input type=\"hidden\" name=\"lang\" value=\"")
            .Append(E(text.Language))
            .Append("\"><label>")
            .Append(E(text.Get("LocalWeb.Login.Username")))
            .Append("<input name=\"username\" autocomplete=\"username\" value=\"")
            .Append(E(username))
            .Append("\" required></label><label>")
            .Append(E(text.Get("LocalWeb.Login.Password")))
            .Append("<input type=\"password\" name=\"password\" autocomplete=\"current-password\" required autofocus></label><button type=\"submit\">")
            .Append(E(text.Get("LocalWeb.Login.Submit")))
            .Append("</button></form></section>");
        return Layout(serverName, text, text.Get("LocalWeb.Login.Title"), body.ToString(), "/login", false);
    }

    /// <summary>
    /// Builds the home URL from the filters in the order q, favorite, category, escaping values
    /// with Uri.EscapeDataString and dropping blank ones. With no filters it returns "/"; category
    /// "Dessert &amp; Cake" alone gives "/?category=Dessert%20%26%20Cake".
    /// </summary>
    private static string BuildHomeLanguagePath(string search, string category, bool favoritesOnly)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(search)) parts.Add("q=" + Uri.EscapeDataString(search));
        if (favoritesOnly) parts.Add("favorite=1");
        if (!string.IsNullOrWhiteSpace(category)) parts.Add("category=" + Uri.EscapeDataString(category));
        return parts.Count > 0 ? "/?" + string.Join("&", parts) : "/";
    }

    /// <summary>
    /// data-ingredient-list carries the recipe key, so each checklist is tied to its recipe.
    /// </summary>
    private static void AppendIngredientChecklist(StringBuilder body, Recipe recipe, string recipeKey, WebText text)
    {
        body.Append("<ul class=\"ingredients checklist\" data-ingredient-list=\"")
            .Append(E(recipeKey))
            .Append("\">");
        for (var index = 0; index < recipe.Ingredients.Count; index++)
        {
            var ingredient = recipe.Ingredients[index];
            // A blank ingredient Id falls back to the 1-based position; the third ingredient
            // without an Id gets "3".
            var ingredientId = string.IsNullOrWhiteSpace(ingredient.Id) ? (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : ingredient.Id;
            // The localized LocalWeb.IngredientReady text is used as a composite format string
            // with the ingredient name as argument 0, so it must be a valid format string.
            var accessibleName = string.Format(System.Globalization.CultureInfo.CurrentCulture, text.Get("LocalWeb.IngredientReady"), ingredient.Name);
            body.Append("<li class=\"ingredient-item\"><label class=\"ingredient-check-label\"><input class=\"ingredient-check-input\" type=\"checkbox\" data-ingredient-id=\"")
                .Append(E(ingredientId))
                .Append("\" aria-label=\"")
                .Append(E(accessibleName))
                .Append("\"><span class=\"ingredient-checkmark\" aria-hidden=\"true\">✓</span><span class=\"ingredient-text\"><strong class=\"amount\" data-amount=\"")
                .Append(ingredient.Amount.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append("\">")
                .Append(E(FormatAmount(ingredient.Amount)))
                .Append("</strong> ")
                .Append(E(ingredient.Unit))
                .Append(" ")
                .Append(E(ingredient.Name))
                .Append("</span></label></li>");
        }
        body.Append("</ul>");
    }

    private static string Layout(string serverName, WebText text, string title, string body, string languagePath, bool showLogout = false)
    {
        // Only "cs" and "en" mark a switch as active; any other language marks neither.
        var czechActive = text.Language == "cs" ? "active" : string.Empty;
        var englishActive = text.Language == "en" ? "active" : string.Empty;
        // The languagePath goes into HTML, so an existing query string is continued with an
        // encoded "&amp;" rather than a bare "&".
        var separator = languagePath.Contains('?') ? "&amp;" : "?";
        // The logout button is a POST form to /logout, built only when showLogout is set.
        var logout = showLogout
            ? "<form class=\"logout-form\" method=\"post\" action=\"/logout\"><button type=\"submit\">" + E(text.Get("LocalWeb.Logout")) + "</button></form>"
            : string.Empty;
        return RecipeWebLayoutRenderer.Render(serverName, text, title, body, languagePath, separator, czechActive, englishActive, logout);
    }
    private static string FormatAmount(double value)
    {
        // Whole numbers print without decimals, others with up to two in current-culture style:
        // 2.0 gives "2", 0.333 gives "0.33", and 2.999 gives "3" because it fails the whole-number
        // test but rounds.
        return value.ToString(value % 1 == 0 ? "0" : "0.##", System.Globalization.CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Minutes are not wrapped into hours: 3725 seconds gives "62:05".
    /// </summary>
    private static string FormatClock(int seconds) => $"{seconds / 60:00}:{seconds % 60:00}";
    /// <summary>
    /// From one hour up it shows whole hours plus leftover minutes and drops seconds: 5430 s gives
    /// 1 hour 30 minutes. Below an hour it rounds minutes up with a minimum of one: 90 s gives 2
    /// and 20 s gives 1.
    /// </summary>
    private static string FormatTime(int seconds, WebText text)
    {
        var span = TimeSpan.FromSeconds(seconds);
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours} {text.Get("LocalWeb.Time.Hours")} {span.Minutes} {text.Get("LocalWeb.Time.Minutes")}";
        return $"{Math.Max(1, (int)Math.Ceiling(span.TotalMinutes))} {text.Get("LocalWeb.Time.Minutes")}";
    }
    /// <summary>
    /// Null becomes an empty string before encoding, so a missing value renders as nothing; quotes
    /// are encoded too, which makes the result usable inside attribute values.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
