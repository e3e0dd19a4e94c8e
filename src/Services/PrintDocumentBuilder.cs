/*
 * Turns one recipe into a FlowDocument. It adds the title, an optional description, a servings
 * line and the cover, then a bulleted ingredient list and a numbered step list, each included or
 * left out by the options. Every paragraph comes from Text, which sets only a bottom margin.
 * AddImage serves both the document body and each step item, and it adds a picture only when
 * images are on and the reference resolves to an existing file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using JaldeNo.Models;

namespace JaldeNo.Services;

/// <summary>
/// What the printed recipe holds. IngredientsOnly and StepsOnly each leave out the other part.
/// </summary>
public class PrintDocumentOptions
{
    public bool IncludeImages { get; init; }
    public bool CompactMode { get; init; }
    public bool IngredientsOnly { get; init; }
    public bool StepsOnly { get; init; }
}

/// <summary>
/// Lays a recipe out as a FlowDocument, used both for the preview and for printing.
/// </summary>
public class PrintDocumentBuilder
{
    private readonly LocalizationService _localization = AppServices.Localization;

    public FlowDocument Build(Recipe recipe, PrintDocumentOptions options)
    {
        // Compact mode shrinks everything together: the base size is 11 instead of 14, so the
        // title is 22 instead of 28 and each section heading is 15.4 instead of 19.6, and the
        // spacing is 2 instead of 6.
        var fontSize = options.CompactMode ? 11.0 : 14.0;
        var spacing = options.CompactMode ? 2.0 : 6.0;
        var document = new FlowDocument { FontSize = fontSize };

        document.Blocks.Add(Text(recipe.Title, fontSize * 2, FontWeights.Bold, spacing));
        if (!string.IsNullOrWhiteSpace(recipe.Description))
            document.Blocks.Add(Text(recipe.Description, fontSize, FontWeights.Normal, spacing));
        document.Blocks.Add(Text(_localization.Format("Print.Servings", recipe.Servings), fontSize, FontWeights.Normal, spacing));
        AddImage(document.Blocks, recipe, recipe.CoverImage, options);

        // With both IngredientsOnly and StepsOnly set, neither list is added and only the title
        // block remains.
        if (!options.StepsOnly)
        {
            document.Blocks.Add(Text(_localization.Get("Print.Ingredients"), fontSize * 1.4, FontWeights.Bold, spacing * 2));
            var ingredients = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, spacing) };
            foreach (var ingredient in recipe.Ingredients)
                ingredients.ListItems.Add(new ListItem(Text(ingredient.DisplayText, fontSize, FontWeights.Normal, 0)));
            document.Blocks.Add(ingredients);
        }

        if (!options.IngredientsOnly)
        {
            document.Blocks.Add(Text(_localization.Get("Print.Steps"), fontSize * 1.4, FontWeights.Bold, spacing * 2));
            var steps = new List { MarkerStyle = TextMarkerStyle.Decimal, Margin = new Thickness(0, 0, 0, spacing) };
            foreach (var step in recipe.Steps)
            {
                // The step item carries the spacing between steps, since its inner paragraphs have
                // a zero margin.
                var item = new ListItem { Margin = new Thickness(0, 0, 0, spacing) };
                if (!string.IsNullOrWhiteSpace(step.Title))
                    item.Blocks.Add(Text(step.Title, fontSize, FontWeights.SemiBold, 0));
                item.Blocks.Add(Text(step.Text, fontSize, FontWeights.Normal, 0));
                // A null, zero or negative timer adds no line.
                if (step.TimerSeconds is int seconds && seconds > 0)
                {
                    // Under an hour the time reads as minutes and seconds, so 90 gives "1:30".
                    // From an hour up it adds hours, so 3725 gives "1:02:05".
                    var time = TimeSpan.FromSeconds(seconds).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
                    item.Blocks.Add(Text(_localization.Format("Print.Timer", time), fontSize, FontWeights.Normal, 0));
                }
                AddImage(item.Blocks, recipe, step.Image, options);
                steps.ListItems.Add(item);
            }
            document.Blocks.Add(steps);
        }

        return document;
    }

    private static Paragraph Text(string text, double fontSize, FontWeight weight, double bottomMargin) =>
        new(new Run(text)) { FontSize = fontSize, FontWeight = weight, Margin = new Thickness(0, 0, 0, bottomMargin) };

    /// <summary>
    /// Only files inside the recipe folder are printed; web addresses and paths leading out of
    /// the folder are skipped.
    /// </summary>
    private static void AddImage(BlockCollection blocks, Recipe recipe, string reference, PrintDocumentOptions options)
    {
        // With images off, neither the path resolution nor the disk check runs. An unresolvable
        // reference or a missing file adds nothing and raises no error.
        if (!options.IncludeImages
            || !RecipePathResolver.TryResolveLocalPath(recipe.FolderPath, reference, out var path)
            || !File.Exists(path))
            return;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the file now, so it is not kept locked while the document lives.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        // The height cap of 140 or 260 scales a large picture down, and the Image's default
        // Uniform stretch keeps its proportions.
        blocks.Add(new BlockUIContainer(new Image
        {
            Source = image,
            MaxHeight = options.CompactMode ? 140 : 260,
            HorizontalAlignment = HorizontalAlignment.Left
        }));
    }
}
