using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

/// <summary>
/// Edits the session's working copy through bindings. Nothing reaches the disk until Save passes
/// validation, and a failed save keeps the window open with the user's input.
/// </summary>
public partial class RecipeEditorWindow : Window
{
    private readonly RecipeEditorSession _session;
    private readonly RecipeEditorPendingMedia _pendingMedia = new();
    private readonly RecipeValidationService _validation = new();
    private readonly LocalizationService _localization = AppServices.Localization;
    private bool _isSaving;

    public RecipeEditorWindow(RecipeEditorSession session)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);
        _session = session;
        DataContext = session.WorkingRecipe;
        // Lists are edited as comma-separated text and written back only on Save.
        CategoriesTextBox.Text = string.Join(", ", session.WorkingRecipe.Categories);
        TagsTextBox.Text = string.Join(", ", session.WorkingRecipe.Tags);
    }

    /// <summary>
    /// Closing during a save is refused, so the save never sets DialogResult on a closed window.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_isSaving)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// The reference gets the picked file's name, which the save keeps for the copy; a full path
    /// there would make the save copy the file a second time.
    /// </summary>
    private void BrowseCoverButton_Click(object sender, RoutedEventArgs e)
    {
        if (PickFile("Editor.ImageFilter") is { } path)
        {
            _pendingMedia.CoverImageSourcePath = path;
            _session.WorkingRecipe.CoverImage = Path.GetFileName(path);
        }
    }

    private void BrowseStepImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (StepsGrid.SelectedItem is RecipeStep step && PickFile("Editor.ImageFilter") is { } path)
        {
            _pendingMedia.StepImageSourcePaths[step] = path;
            step.Image = Path.GetFileName(path);
        }
    }

    private void BrowseStepVideoButton_Click(object sender, RoutedEventArgs e)
    {
        if (StepsGrid.SelectedItem is RecipeStep step && PickFile("Editor.VideoFilter") is { } path)
        {
            _pendingMedia.StepVideoSourcePaths[step] = path;
            step.Video = Path.GetFileName(path);
        }
    }

    private string? PickFile(string filterKey)
    {
        var dialog = new OpenFileDialog { Filter = _localization.Get(filterKey), CheckFileExists = true };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void StepMessages_Refresh(object? sender, EventArgs e)
    {
        StepMessagesText.Text = string.Join(
            "\n",
            _validation.ValidateStep(_session.WorkingRecipe, StepsGrid.SelectedItem as RecipeStep));
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Grid cells still in edit mode have not written their values to the recipe yet.
        foreach (var grid in new[] { IngredientsGrid, StepsGrid, RefsGrid })
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        var recipe = _session.WorkingRecipe;
        recipe.Categories = CategoriesTextBox.Text.Split(',').ToList();
        recipe.Tags = TagsTextBox.Text.Split(',').ToList();
        recipe.NormalizeCategories();
        recipe.NormalizeTags();

        var issues = _validation.Validate(recipe, normalizeGeneratedValues: true);
        if (issues.Count > 0)
        {
            StatusText.Text = _localization.Get("Editor.ValidationFailed") + "\n"
                + string.Join("\n", issues.Select(issue => $"• {issue.Message} {issue.Fix}"));
            return;
        }

        // A copy is saved into a new folder, so the source recipe's own files come along.
        if (_session.IsNewRecipe && _session.OriginalSnapshot is { } source)
        {
            _pendingMedia.AddSourceRecipeMedia(recipe, source.FolderPath);
        }

        _isSaving = true;
        SaveButton.IsEnabled = false;
        try
        {
            await new RecipeEditorSaveService().SaveAsync(
                recipe,
                AppServices.Settings.Current.RecipesFolder,
                _session.IsNewRecipe,
                _pendingMedia);
            _session.MarkSaved();
            // Cleared first, because setting DialogResult closes the window through OnClosing.
            _isSaving = false;
            DialogResult = true;
        }
        catch (RecipeFolderExistsException ex)
        {
            StatusText.Text = _localization.Format("Editor.FolderExists", ex.FolderPath);
        }
        catch (Exception ex)
        {
            StatusText.Text = _localization.Format("Editor.SaveFailed", ex.Message);
        }
        finally
        {
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }
}
