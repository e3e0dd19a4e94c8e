using System.Globalization;
using JaldeNo.Models;

namespace JaldeNo.Helpers;

public static class CzechTextHelper
{
    /// <summary>
    /// Formats "amount unit name" with the Czech form that fits the amount: 1 takes the One forms,
    /// 2 to 4 the Few forms and any other amount the Many forms. An empty form falls back to Unit or
    /// Name, and an amount of zero is left out.
    /// </summary>
    public static string FormatIngredientLine(Ingredient ingredient)
    {
        var amount = ingredient.Amount;
        var (unit, name) = amount switch
        {
            1 => (ingredient.UnitOne, ingredient.NameOne),
            2 or 3 or 4 => (ingredient.UnitFew, ingredient.NameFew),
            _ => (ingredient.UnitMany, ingredient.NameMany)
        };

        var parts = new List<string>();
        if (amount != 0)
            parts.Add(amount.ToString("0.##", CultureInfo.CurrentCulture));
        parts.Add(string.IsNullOrWhiteSpace(unit) ? ingredient.Unit : unit);
        parts.Add(string.IsNullOrWhiteSpace(name) ? ingredient.Name : name);
        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
    }
}
