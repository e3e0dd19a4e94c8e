using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

/// <summary>
/// The start window: the recipe list and the way into every other window.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettingsService _settingsService = AppServices.Settings;
    private readonly LocalizationService _localization = AppServices.Localization;
    private readonly RecipeService _recipeService = new();
    private List<Recipe> _recipes = [];

    public MainWindow()
    {
        InitializeComponent();
        var settings = _settingsService.Current;
        WindowLayoutService.RestoreMainWindowBounds(this, settings.MainWindowLeft, settings.MainWindowTop,
            settings.MainWindowWidth, settings.MainWindowHeight, settings.MainWindowMaximized);
    }

    private Recipe? SelectedRecipe => RecipesListBox.SelectedItem as Recipe;

    /// <summary>
    /// The first load waits until the window is on screen, so its messages and the repair
    /// dialog have an owner to centre on.
    /// </summary>
    private void Window_ContentRendered(object? sender, EventArgs e) => ReloadRecipes();

    protected override void OnClosing(CancelEventArgs e)
    {
        // RestoreBounds gives the normal-state bounds even while maximized or minimized.
        var settings = _settingsService.Current;
        settings.MainWindowLeft = RestoreBounds.Left;
        settings.MainWindowTop = RestoreBounds.Top;
        settings.MainWindowWidth = RestoreBounds.Width;
        settings.MainWindowHeight = RestoreBounds.Height;
        settings.MainWindowMaximized = WindowState == WindowState.Maximized;
        _settingsService.Save(settings);
        base.OnClosing(e);
    }

    /// <summary>
    /// Loads the recipes folder again, keeping the selected recipe selected. Load problems are
    /// shown together in one message, then missing media are offered for repair.
    /// </summary>
    private void ReloadRecipes()
    {
        var selectedId = SelectedRecipe?.Id;
        var result = _recipeService.LoadAllRecipes(_settingsService.Current.RecipesFolder);
        _recipes = result.Recipes.OrderBy(recipe => recipe.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        RecipesListBox.ItemsSource = _recipes;
        RecipesListBox.SelectedItem = _recipes.FirstOrDefault(recipe => recipe.Id == selectedId);

        var problems = result.Errors.Concat(result.Recoveries).Concat(result.Warnings)
            .Select(problem => problem.Path + ": " + problem.Message)
            .ToList();
        if (problems.Count > 0)
        {
            MessageBox.Show(this, _localization.Format("Main.LoadProblems", string.Join("\n", problems)),
                _localization.Get("Common.Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        if (result.HasMediaRepairIssues)
        {
            var repairWindow = new MediaRepairWindow(result.MediaRepairIssues);
            if (repairWindow.ShowDialog() == true && repairWindow.ChangesSaved)
                ReloadRecipes();
        }
    }

    private void RecipesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RecipeButtonsPanel.IsEnabled = SelectedRecipe is not null;
    }

    private void CookButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRecipe is { } recipe)
            new CookingWindow(recipe).ShowDialog();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRecipe is { } recipe)
            new PrintRecipeWindow(recipe).ShowDialog();
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        OpenEditor(new RecipeEditorSession(null, false, _localization.Get("Recipe.Other")));
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRecipe is { } recipe)
            OpenEditor(new RecipeEditorSession(recipe, false, _localization.Get("Recipe.Other")));
    }

    private void SaveAsCopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRecipe is { } recipe)
            OpenEditor(new RecipeEditorSession(recipe, true, _localization.Get("Recipe.Other")));
    }

    /// <summary>
    /// The imported recipe opens in the editor as a new one; nothing is written until it saves.
    /// </summary>
    private async void WebImportButton_Click(object sender, RoutedEventArgs e)
    {
        Recipe imported;
        WebImportButton.IsEnabled = false;
        try
        {
            imported = await new WebRecipeImportService().ImportAsync(WebImportUrlTextBox.Text.Trim());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, _localization.Format("Main.WebImportFailed", ex.Message),
                _localization.Get("Common.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            WebImportButton.IsEnabled = true;
        }

        OpenEditor(new RecipeEditorSession(imported, true, _localization.Get("Recipe.Other")));
    }

    private void OpenEditor(RecipeEditorSession session)
    {
        if (new RecipeEditorWindow(session).ShowDialog() == true)
            ReloadRecipes();
    }

    private void TransferButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new RecipeTransferWindow(_recipes, _settingsService.Current.RecipesFolder, SelectedRecipe?.Id);
        window.ShowDialog();
        if (window.ImportedRecipesCount > 0)
            ReloadRecipes();
    }

    private void MetadataButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new MetadataManagementWindow(_recipes, _recipeService);
        window.ShowDialog();
        if (window.Changed)
            ReloadRecipes();
    }

    /// <summary>
    /// A saved settings change may touch the language, the recipes folder and the website, so
    /// all three are applied again.
    /// </summary>
    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow();
        window.ShowDialog();
        if (!window.SavedSuccessfully)
            return;

        App.ApplyLanguage(_settingsService.Current.PreferredLanguage);
        ReloadRecipes();
        await AppServices.WebServer.ApplyConfigurationAsync();
    }
}
