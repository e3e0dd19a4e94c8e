using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using JaldeNo.Models;

namespace JaldeNo.Helpers;

public static partial class RecipeDataHelper
{
    /// <summary>
    /// "Svíčková na smetaně!" gives "svickova-na-smetane"; text without letters or digits gives "".
    /// </summary>
    public static string Slugify(string text)
    {
        var builder = new StringBuilder();
        foreach (var character in (text ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(character));
        }

        return NonSlugCharacters().Replace(builder.ToString(), "-").Trim('-');
    }

    /// <summary>
    /// Copies the recipe through its JSON form, so members marked JsonIgnore (FolderPath,
    /// OriginalServings, OriginalAmount) are not copied.
    /// </summary>
    public static Recipe CloneRecipe(Recipe source)
    {
        return JsonSerializer.Deserialize<Recipe>(JsonSerializer.Serialize(source))!;
    }

    /// <summary>
    /// Renames repeated ids, compared case-insensitively: a second "salt" becomes "salt-2", a third
    /// "salt-3".
    /// </summary>
    public static void EnsureUniqueIngredientIds(IEnumerable<Ingredient> ingredients)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ingredient in ingredients)
        {
            var id = ingredient.Id;
            for (var number = 2; !used.Add(id); number++)
                id = $"{ingredient.Id}-{number}";
            ingredient.Id = id;
        }
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlugCharacters();
}
