/*
 * Lists every category and tag used across the supplied recipes with a count of recipes using
 * each, and lets the user rename or delete one across all of those recipes at once. ReloadLists
 * rebuilds both list boxes from the in-memory recipes and restores the selection by name, and
 * UpdateSelectedInfo copies the selection into the edit boxes and usage texts. Rename and delete
 * each build one MetadataChange per affected recipe and hand them to SaveMetadataChangesAsync.
 * That method saves edited clones through the batch service and only after success writes the new
 * lists back onto the original recipes and reloads. While a save runs, _isSaving blocks closing,
 * and Changed becomes the dialog result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaldeNo.Helpers;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

public partial class MetadataManagementWindow : Window
{
    /// <summary>
    /// Becomes true after the first successful save and stays true; CloseButton_Click returns it as
    /// DialogResult.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// A new list, but it holds the caller's Recipe objects, whose Categories and Tags are
    /// overwritten in place after each successful save.
    /// </summary>
    private readonly List<Recipe> _recipes;
    private readonly RecipeService _recipeService;
    private readonly LocalizationService _localization = AppServices.Localization;
    private readonly RecipeBatchUpdateService _batchUpdateService;
    /// <summary>
    /// True only while SaveMetadataChangesAsync is saving; OnClosing checks it.
    /// </summary>
    private bool _isSaving;

    public MetadataManagementWindow(IEnumerable<Recipe> recipes, RecipeService recipeService)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);

        _recipes = recipes.ToList();
        _recipeService = recipeService;
        _batchUpdateService = new RecipeBatchUpdateService(recipeService, _localization);
        // Must run after _recipes is assigned, because both lists are built from it.
        ReloadLists();
    }

    private void ReloadLists()
    {
        // Names are captured before ItemsSource is replaced, because each reload creates new
        // MetadataItem objects and the old references would match nothing.
        string? selectedCategory = (CategoriesListBox.SelectedItem as MetadataItem)?.Name;
        string? selectedTag = (TagsListBox.SelectedItem as MetadataItem)?.Name;

        CategoriesListBox.ItemsSource = BuildCategoryItems();
        TagsListBox.ItemsSource = BuildTagItems();

        SelectItem(CategoriesListBox, selectedCategory);
        SelectItem(TagsListBox, selectedTag);
        UpdateSelectedInfo();
    }

    /// <summary>
    /// Trims, drops blanks and groups case-insensitively, so the first spelling met becomes the
    /// shown name: "Soup" and "soup " across recipes yield one item "Soup".
    /// </summary>
    private List<MetadataItem> BuildCategoryItems()
    {
        return _recipes
            .SelectMany(r => r.Categories)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .Select(g => new MetadataItem(g.First(), CountRecipesUsingCategory(g.First())))
            .OrderBy(i => i.Name)
            .ToList();
    }

    private List<MetadataItem> BuildTagItems()
    {
        return _recipes
            .SelectMany(r => r.Tags)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
            .Select(g => new MetadataItem(g.First(), CountRecipesUsingTag(g.First())))
            .OrderBy(i => i.Name)
            .ToList();
    }

    /// <summary>
    /// Counts recipes rather than occurrences, so a recipe listing both "Soup" and "soup" adds one.
    /// </summary>
    private int CountRecipesUsingCategory(string category)
    {
        return _recipes.Count(r => r.Categories.Any(c => string.Equals(c?.Trim(), category, StringComparison.OrdinalIgnoreCase)));
    }

    private int CountRecipesUsingTag(string tag)
    {
        return _recipes.Count(r => r.Tags.Any(t => string.Equals(t?.Trim(), tag, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Falls back to the first item when no name was selected or the name has vanished, as after a
    /// delete or rename, and to -1 when the list is empty.
    /// </summary>
    private static void SelectItem(ListBox listBox, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            listBox.SelectedIndex = listBox.Items.Count > 0 ? 0 : -1;
            return;
        }

        foreach (MetadataItem item in listBox.Items.OfType<MetadataItem>())
        {
            if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                listBox.SelectedItem = item;
                return;
            }
        }

        listBox.SelectedIndex = listBox.Items.Count > 0 ? 0 : -1;
    }

    private void MetadataListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectedInfo();
    }

    private void MetadataTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged from the list boxes inside the tabs bubbles up to the tab control; the
        // Source check keeps only real tab switches.
        if (ReferenceEquals(e.Source, MetadataTabControl))
        {
            UpdateSelectedInfo();
        }
    }

    /// <summary>
    /// Fills both panels on every call, whichever tab is visible.
    /// </summary>
    private void UpdateSelectedInfo()
    {
        if (CategoriesListBox.SelectedItem is MetadataItem category)
        {
            CategoryNameTextBox.Text = category.Name;
            CategoryInfoText.Text = _localization.Format("Metadata.CategoryUsage", category.RecipeCount);
        }
        else
        {
            CategoryNameTextBox.Text = string.Empty;
            CategoryInfoText.Text = _localization.Get("Metadata.NoCategorySelected");
        }

        if (TagsListBox.SelectedItem is MetadataItem tag)
        {
            TagNameTextBox.Text = tag.Name;
            TagInfoText.Text = _localization.Format("Metadata.TagUsage", tag.RecipeCount);
        }
        else
        {
            TagNameTextBox.Text = string.Empty;
            TagInfoText.Text = _localization.Get("Metadata.NoTagSelected");
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancels any close, including from the title bar, while a save is pending; the Close
        // button is disabled for the same period.
        if (_isSaving)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    private async void RenameCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesListBox.SelectedItem is not MetadataItem item)
        {
            return;
        }

        // The new name comes from the editable text box, the old one from the selected item.
        await RenameMetadataAsync(item.Name, CategoryNameTextBox.Text, isCategory: true);
    }

    private async void RenameTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (TagsListBox.SelectedItem is not MetadataItem item)
        {
            return;
        }

        await RenameMetadataAsync(item.Name, TagNameTextBox.Text, isCategory: false);
    }

    private async void DeleteCategoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (CategoriesListBox.SelectedItem is not MetadataItem item)
        {
            return;
        }

        await DeleteMetadataAsync(item.Name, isCategory: true);
    }

    private async void DeleteTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (TagsListBox.SelectedItem is not MetadataItem item)
        {
            return;
        }

        await DeleteMetadataAsync(item.Name, isCategory: false);
    }

    private async Task RenameMetadataAsync(string oldValue, string newValue, bool isCategory)
    {
        newValue = newValue.Trim();
        if (string.IsNullOrWhiteSpace(newValue))
        {
            MessageBox.Show(_localization.Get("Metadata.EmptyName"), _localization.Get("Metadata.InvalidName"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The comparison ignores case, so renaming "soup" to "Soup" returns here without saving
        // anything.
        if (string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // For each recipe holding the old value, matches are replaced, then blanks dropped,
        // entries trimmed, duplicates merged case-insensitively and the list sorted. Renaming
        // "Soup" to "Quick" in ["Soup", "Quick"] gives ["Quick", "Quick"], which merges to
        // ["Quick"].
        var changes = _recipes
            .Where(recipe => (isCategory ? recipe.Categories : recipe.Tags).Any(value => string.Equals(value?.Trim(), oldValue, StringComparison.OrdinalIgnoreCase)))
            .Select(recipe => new MetadataChange(
                recipe,
                (isCategory ? recipe.Categories : recipe.Tags)
                    .Select(value => string.Equals(value?.Trim(), oldValue, StringComparison.OrdinalIgnoreCase) ? newValue : value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value)
                    .ToList()))
            .ToList();

        await SaveMetadataChangesAsync(changes, isCategory);
    }

    private async Task DeleteMetadataAsync(string value, bool isCategory)
    {
        string questionKey = isCategory ? "Metadata.RemoveCategoryQuestion" : "Metadata.RemoveTagQuestion";
        string question = _localization.Format(questionKey, value);
        MessageBoxResult result = MessageBox.Show(
            question,
            _localization.Get("Metadata.ConfirmRemoval"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, aborts without changes.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Same clean-up as a rename, but the removed value is filtered out instead of replaced. A
        // recipe whose only entry is removed ends up with an empty list, which the save turns into
        // the default category.
        var changes = _recipes
            .Where(recipe => (isCategory ? recipe.Categories : recipe.Tags).Any(metadata => string.Equals(metadata?.Trim(), value, StringComparison.OrdinalIgnoreCase)))
            .Select(recipe => new MetadataChange(
                recipe,
                (isCategory ? recipe.Categories : recipe.Tags)
                    .Where(v => !string.Equals(v?.Trim(), value, StringComparison.OrdinalIgnoreCase))
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Select(v => v.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v)
                    .ToList()))
            .ToList();

        await SaveMetadataChangesAsync(changes, isCategory);
    }

    private async Task SaveMetadataChangesAsync(IReadOnlyList<MetadataChange> changes, bool isCategory)
    {
        // With no affected recipes nothing is locked, saved or counted, and Changed keeps its
        // value.
        if (changes.Count == 0)
        {
            return;
        }

        var updatedRecipes = changes.Select(change =>
        {
            // Edits go into clones so the originals stay untouched if the batch save throws;
            // FolderPath is set from the original on the clone.
            var recipe = RecipeDataHelper.CloneRecipe(change.Original);
            recipe.FolderPath = change.Original.FolderPath;

            if (isCategory)
            {
                recipe.Categories = change.Values.ToList();
                // The legacy Category still mirrors the old first entry; cleared, an emptied list
                // gets the default category instead of the removed one.
                recipe.Category = string.Empty;
                recipe.NormalizeCategories();
            }
            else
            {
                recipe.Tags = change.Values.ToList();
                recipe.NormalizeTags();
            }

            return recipe;
        }).ToList();

        // The UI lock is set before the first await so nothing can start a second save or close
        // the window mid-save; the finally block releases it on success and failure alike.
        _isSaving = true;
        MetadataTabControl.IsEnabled = false;
        CloseButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the loop's writes and
            // ReloadLists need because they touch controls.
            await _batchUpdateService.SaveBatchAsync(updatedRecipes).ConfigureAwait(true);
            // updatedRecipes was built from changes in the same order, so index i pairs each
            // original with its saved clone.
            for (int i = 0; i < changes.Count; i++)
            {
                if (isCategory)
                {
                    // Copies the clone's normalized list onto the original instead of re-applying
                    // change.Values, so memory matches what was saved.
                    changes[i].Original.Categories = updatedRecipes[i].Categories.ToList();
                    changes[i].Original.NormalizeCategories();
                }
                else
                {
                    changes[i].Original.Tags = updatedRecipes[i].Tags.ToList();
                    changes[i].Original.NormalizeTags();
                }
            }
            Changed = true;
            StatusText.Text = _localization.Format("Metadata.SavedCount", changes.Count);
            // Rebuilds counts from the updated originals; a renamed or deleted name no longer
            // exists, so SelectItem falls back to the first entry.
            ReloadLists();
        }
        catch (Exception ex)
        {
            // On failure the originals, Changed and the lists stay as they were; only the error
            // message is shown.
            MessageBox.Show(ex.Message, _localization.Get("Common.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isSaving = false;
            MetadataTabControl.IsEnabled = true;
            CloseButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Reports whether any save succeeded during this session.
        DialogResult = Changed;
        Close();
    }

    /// <summary>
    /// One row in a list box: a trimmed name plus how many recipes use it, shown as "Soup (3)"
    /// through DisplayText.
    /// </summary>
    private sealed class MetadataItem
    {
        public MetadataItem(string name, int recipeCount)
        {
            Name = name;
            RecipeCount = recipeCount;
        }

        public string Name { get; }
        public int RecipeCount { get; }

        public string DisplayText => $"{Name} ({RecipeCount})";
    }

    /// <summary>
    /// Values is the full replacement list for one recipe's categories or tags, not a delta.
    /// </summary>
    private sealed record MetadataChange(
        Recipe Original,
        IReadOnlyList<string> Values);
}
