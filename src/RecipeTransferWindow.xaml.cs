/*
 * Lets the user export chosen recipes into a zip archive and import recipes from one, with one
 * list per direction and a shared status line. The constructor fills the export list, sorted by
 * title, and records the recipe IDs and slugs that already exist. Analysing an archive rebuilds
 * the import list, and rows whose recipe already exists are unticked and locked. Importing reads
 * the entry paths from the archive that was last analysed, then adds the new IDs and slugs to the
 * known sets. Each archive operation runs on a background thread. SetBusy brackets each operation,
 * locking the tabs and preventing the window from closing until the operation finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

public partial class RecipeTransferWindow : Window
{
    private readonly string _recipesRootFolder;
    /// <summary>
    /// Existing recipe IDs, compared ignoring case. Analysis checks candidates against this set,
    /// and each import adds the recipes it created.
    /// </summary>
    private readonly HashSet<string> _existingRecipeIds;
    /// <summary>
    /// Existing slugs, also compared ignoring case. IsAlreadyImported uses them only for candidates
    /// that have no RecipeId.
    /// </summary>
    private readonly HashSet<string> _existingSlugs;
    private readonly RecipeArchiveService _archiveService = new(null, null);
    private readonly LocalizationService _localization = AppServices.Localization;
    private readonly ObservableCollection<TransferItem> _importItems = [];
    private readonly ObservableCollection<TransferItem> _exportItems = [];
    /// <summary>
    /// True while an analysis, import or export is running. OnClosing reads it, and SetBusy is the
    /// only method that changes it.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set only after an analysis returns, so an import reads entries from the archive the list
    /// shows. A failed analysis clears the list but leaves this value unchanged.
    /// </summary>
    private string _analyzedArchivePath = string.Empty;

    public RecipeTransferWindow(
        IReadOnlyCollection<Recipe> recipes,
        string recipesRootFolder,
        string? selectedRecipeId = null)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);

        _recipesRootFolder = recipesRootFolder;
        // Blank IDs are dropped, so a recipe without an ID can never match a candidate. Matching
        // ignores case, so "ABC" and "abc" count as the same recipe.
        _existingRecipeIds = recipes.Select(recipe => recipe.RecipeId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _existingSlugs = recipes.Select(recipe => recipe.Slug)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every export row is available. A row starts ticked only when its recipe's Id equals
        // selectedRecipeId, ignoring case.
        foreach (var recipe in recipes.OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            _exportItems.Add(new TransferItem(
                recipe.Title,
                recipe.FolderPath,
                recipe,
                candidate: null,
                isSelected: string.Equals(recipe.Id, selectedRecipeId, StringComparison.OrdinalIgnoreCase),
                isAvailable: true));
        }

        ExportRecipesListView.ItemsSource = _exportItems;
        ImportRecipesListView.ItemsSource = _importItems;
        // With no recipes, the export button stays disabled and the status line says why.
        ExportSelectedButton.IsEnabled = _exportItems.Count > 0;
        if (_exportItems.Count == 0)
        {
            StatusTextBlock.Text = _localization.Get("RecipeTransfer.NoRecipesAvailable");
        }
    }

    /// <summary>
    /// Running total across all imports in this window, partial imports included.
    /// </summary>
    public int ImportedRecipesCount { get; private set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling the close keeps the window alive while a background task is still running, so
        // its continuation can still update the controls.
        if (_isBusy)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    private async void BrowseImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = _localization.Get("RecipeTransfer.ZipFilter"),
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and any result other than true leaves the path box
        // and the list as they were.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ImportArchiveTextBox.Text = dialog.FileName;
        // Choosing a file starts the analysis straight away, with no separate Analyze click.
        await AnalyzeArchiveAsync();
    }

    private async void AnalyzeButton_Click(object sender, RoutedEventArgs e)
    {
        await AnalyzeArchiveAsync();
    }

    private async Task AnalyzeArchiveAsync()
    {
        var archivePath = ImportArchiveTextBox.Text.Trim();
        // A missing path only changes the status; the current list and the analysed path stay as
        // they were.
        if (!File.Exists(archivePath))
        {
            StatusTextBlock.Text = _localization.Get("RecipeTransfer.ArchiveMissing");
            return;
        }

        SetBusy(true, _localization.Get("RecipeTransfer.Analyzing"));
        try
        {
            // Reading the archive runs on the thread pool. The await resumes on the UI thread, so
            // the bound collection is changed there.
            var analysis = await Task.Run(() => _archiveService.Analyze(archivePath));
            _importItems.Clear();
            _analyzedArchivePath = archivePath;
            var duplicateCount = 0;
            foreach (var candidate in analysis.Recipes)
            {
                // Duplicates stay visible but are unticked and locked, and their detail becomes
                // localized text built from the entry path. For example, 5 candidates with 2
                // already present give 5 rows, 3 of them ticked, and a summary showing 5 and 2.
                var duplicate = IsAlreadyImported(candidate);
                if (duplicate)
                {
                    duplicateCount++;
                }

                _importItems.Add(new TransferItem(
                    candidate.Title,
                    duplicate
                        ? _localization.Format("RecipeTransfer.AlreadyImportedDetail", candidate.RecipeEntryPath)
                        : candidate.RecipeEntryPath,
                    recipe: null,
                    candidate,
                    isSelected: !duplicate,
                    isAvailable: !duplicate));
            }

            ImportSummaryTextBlock.Text = duplicateCount > 0
                ? _localization.Format("RecipeTransfer.FoundRecipesWithDuplicates", _importItems.Count, duplicateCount)
                : _localization.Format("RecipeTransfer.FoundRecipes", _importItems.Count);
            StatusTextBlock.Text = _localization.Get("RecipeTransfer.AnalysisComplete");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            _importItems.Clear();
            ImportSummaryTextBlock.Text = _localization.Get("RecipeTransfer.SelectArchive");
            StatusTextBlock.Text = _localization.Format("RecipeTransfer.AnalysisFailed", exception.Message);
        }
        finally
        {
            // Passing no status keeps the message written in the try or catch, while the tabs are
            // enabled again and the progress bar is hidden.
            SetBusy(false);
        }
    }

    private async void ImportSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows with a candidate are sent, and each is identified by its entry path
        // within the archive.
        var selected = _importItems
            .Where(item => item.IsSelected && item.Candidate is not null)
            .Select(item => item.Candidate!.RecipeEntryPath)
            .ToArray();
        if (selected.Length == 0)
        {
            StatusTextBlock.Text = _localization.Get("RecipeArchive.NoImportSelection");
            return;
        }

        // The entry paths are imported from the archive they were analyzed in, even if the box
        // was edited since.
        var archivePath = _analyzedArchivePath;
        SetBusy(true, _localization.Get("RecipeTransfer.Importing"));
        try
        {
            var result = await Task.Run(() => _archiveService.Import(archivePath, selected, _recipesRootFolder));
            // The count grows by however many recipes were imported, even when some entries
            // failed.
            ImportedRecipesCount += result.Imported.Count;
            // The imported recipes now exist, so the next analysis flags them as already imported.
            _existingRecipeIds.UnionWith(result.Imported.Select(recipe => recipe.RecipeId).Where(value => !string.IsNullOrWhiteSpace(value)));
            _existingSlugs.UnionWith(result.Imported.Select(recipe => recipe.Slug).Where(value => !string.IsNullOrWhiteSpace(value)));
            if (result.IsSuccessful)
            {
                StatusTextBlock.Text = _localization.Format("RecipeTransfer.ImportSuccess", result.Imported.Count);
                // On full success the imported rows are unticked. They stay in the list, marked
                // available, until the next analysis marks them as duplicates.
                SetSelection(_importItems.Where(item => item.IsSelected), selected: false);
            }
            else
            {
                // Each failure becomes a "Title: Message" line, and the lines are joined with
                // newlines into the status text.
                var errors = string.Join(
                    "\n",
                    result.Errors.Select(error => $"{error.Title}: {error.Message}"));
                StatusTextBlock.Text = _localization.Format(
                    "RecipeTransfer.ImportPartial",
                    result.Imported.Count,
                    result.Errors.Count,
                    errors);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            StatusTextBlock.Text = _localization.Format("RecipeTransfer.ImportFailed", exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ExportSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows that carry a Recipe are exported.
        var selected = _exportItems
            .Where(item => item.IsSelected && item.Recipe is not null)
            .Select(item => item.Recipe!)
            .ToArray();
        if (selected.Length == 0)
        {
            StatusTextBlock.Text = _localization.Get("RecipeArchive.NoExportSelection");
            return;
        }

        // One recipe gives its slug plus ".zip", so the slug "pancakes" becomes "pancakes.zip".
        // Several recipes give a fixed prefix plus today's local date in yyyyMMdd form.
        var defaultName = selected.Length == 1
            ? selected[0].Slug + ".zip"
            : $"SRR-recipes-{DateTime.Now:yyyyMMdd}.zip";
        var dialog = new SaveFileDialog
        {
            Filter = _localization.Get("RecipeTransfer.ZipFilter"),
            FileName = defaultName,
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SetBusy(true, _localization.Get("RecipeTransfer.Exporting"));
        try
        {
            // The dialog has already asked before overwriting an existing file, so Export receives
            // the chosen path as it is.
            await Task.Run(() => _archiveService.Export(dialog.FileName, selected));
            StatusTextBlock.Text = _localization.Format("RecipeTransfer.ExportSuccess", selected.Length, dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            StatusTextBlock.Text = _localization.Format("RecipeTransfer.ExportFailed", exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SelectAllImportButton_Click(object sender, RoutedEventArgs e) => SetSelection(_importItems, true);

    private void SelectNoneImportButton_Click(object sender, RoutedEventArgs e) => SetSelection(_importItems, false);

    private void SelectAllExportButton_Click(object sender, RoutedEventArgs e) => SetSelection(_exportItems, true);

    private void SelectNoneExportButton_Click(object sender, RoutedEventArgs e) => SetSelection(_exportItems, false);

    /// <summary>
    /// A row that is not available always ends up unticked, so Select all never ticks a duplicate
    /// import row.
    /// </summary>
    private static void SetSelection(IEnumerable<TransferItem> items, bool selected)
    {
        foreach (var item in items)
        {
            item.IsSelected = selected && item.IsAvailable;
        }
    }

    /// <summary>
    /// A non-blank RecipeId decides the result alone, and the slug is ignored. For example, if a
    /// candidate has an unknown ID but a known slug, it is not a duplicate. A candidate with
    /// neither an ID nor a slug is never a duplicate.
    /// </summary>
    private bool IsAlreadyImported(RecipeArchiveCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate.RecipeId))
        {
            return _existingRecipeIds.Contains(candidate.RecipeId);
        }

        return !string.IsNullOrWhiteSpace(candidate.Slug) && _existingSlugs.Contains(candidate.Slug);
    }

    /// <summary>
    /// Disabling the whole tab control blocks a second operation from starting. A null status keeps
    /// the current text.
    /// </summary>
    private void SetBusy(bool isBusy, string? status = null)
    {
        _isBusy = isBusy;
        TransferTabControl.IsEnabled = !isBusy;
        OperationProgressBar.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        if (status is not null)
        {
            StatusTextBlock.Text = status;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// One row type serves both lists: export rows hold a Recipe and import rows hold a Candidate.
    /// Only IsSelected can change after construction, and it is written through SetProperty.
    /// </summary>
    private sealed class TransferItem : ObservableObject
    {
        private bool _isSelected;

        public TransferItem(
            string title,
            string detail,
            Recipe? recipe,
            RecipeArchiveCandidate? candidate,
            bool isSelected,
            bool isAvailable)
        {
            Title = title;
            Detail = detail;
            Recipe = recipe;
            Candidate = candidate;
            // The constructor writes the field directly instead of using the IsSelected setter.
            _isSelected = isSelected;
            IsAvailable = isAvailable;
        }

        public string Title { get; }

        public string Detail { get; }

        public Recipe? Recipe { get; }

        public RecipeArchiveCandidate? Candidate { get; }

        public bool IsAvailable { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
