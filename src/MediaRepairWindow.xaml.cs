/*
 * Lists recipe media issues and runs an asynchronous repair over them through
 * RecipeMediaRepairService, showing per-recipe progress and status text. One
 * CancellationTokenSource per run is shared by the repair handler, the Later button and window
 * closing, so either of the latter cancels a running repair instead of closing. The dialog closes
 * with a true result after a fully successful run or a partly failed one that saved a recipe, and
 * otherwise stays open for another attempt.
 */
using System.Windows;
using System.Windows.Controls;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

/// <summary>
/// Dialog for repairing missing recipe media.
/// </summary>
public partial class MediaRepairWindow : Window
{
    private readonly RecipeMediaRepairService _repairService = new();
    private readonly IReadOnlyCollection<RecipeMediaRepairIssue> _issues;
    private readonly LocalizationService _localization = AppServices.Localization;
    private bool _isBusy;
    private CancellationTokenSource? _repairCancellation;

    public MediaRepairWindow(IReadOnlyCollection<RecipeMediaRepairIssue> issues)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);
        _issues = issues;
        // Field labels are localized once here, so the list does not follow a later language
        // change.
        IssuesListView.ItemsSource = issues.Select(x => new IssueView(
            x.Recipe.Title,
            FieldName(x.Field),
            x.Reference));
    }

    public bool ChangesSaved { get; private set; }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The DialogResult check lets the handler's own DialogResult = true close the window,
        // because that close happens before the finally block clears _isBusy.
        if (_isBusy && DialogResult != true)
        {
            e.Cancel = true;
            CancelRepair();
            return;
        }

        base.OnClosing(e);
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        _isBusy = true;
        _repairCancellation?.Dispose();
        _repairCancellation = new CancellationTokenSource();
        RepairButton.IsEnabled = false;
        LaterButton.SetResourceReference(ContentProperty, "Loc.Common.Cancel");
        RepairProgressBar.Visibility = Visibility.Visible;
        // Progress reports completed recipes, so the maximum counts distinct recipes rather than
        // issues. For example, three issues spread over two recipes give a maximum of 2. Math.Max
        // keeps it at least 1 for an empty issue list.
        RepairProgressBar.Maximum = Math.Max(
            1,
            _issues.Select(x => x.Recipe).Distinct().Count());

        try
        {
            // Progress<T> posts callbacks to the context it was created on, which here is the UI
            // thread, so the lambda can touch controls.
            var progress = new Progress<RecipeMediaRepairProgress>(value =>
            {
                RepairProgressBar.Value = value.CompletedRecipes;
                StatusTextBlock.Text = string.IsNullOrWhiteSpace(value.RecipeTitle)
                    ? string.Empty
                    : _localization.Format("MediaRepair.Progress", value.RecipeTitle);
            });
            var result = await _repairService.RepairAsync(_issues, progress, _repairCancellation.Token);
            // This is set before the success check so that a partly failed run still tells the
            // caller that something was saved.
            ChangesSaved = result.RepairedRecipes > 0;

            if (result.IsSuccessful)
            {
                MessageBox.Show(
                    _localization.Format("MediaRepair.Success", result.RepairedMedia, result.RepairedRecipes),
                    _localization.Get("MediaRepair.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                DialogResult = true;
                return;
            }

            var details = string.Join("\n", result.Errors.Select(x => x.RecipeTitle + ": " + x.Message));
            StatusTextBlock.Text = _localization.Format(
                "MediaRepair.PartialFailure",
                result.RepairedRecipes,
                result.Errors.Count,
                details);
            // If no recipe was saved, the window stays open with the error details in the status
            // text.
            if (ChangesSaved)
            {
                MessageBox.Show(
                    StatusTextBlock.Text,
                    _localization.Get("MediaRepair.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                DialogResult = true;
            }
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = _localization.Get("MediaRepair.Cancelled");
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = _localization.Format("MediaRepair.Failed", ex.Message);
        }
        finally
        {
            // This block also runs after DialogResult = true has already started closing the
            // window.
            _repairCancellation.Dispose();
            _repairCancellation = null;
            _isBusy = false;
            RepairButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            LaterButton.SetResourceReference(ContentProperty, "Loc.MediaRepair.Later");
        }
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        // While repair is running, the same button becomes a cancellation
        // request.
        if (_isBusy)
        {
            CancelRepair();
            return;
        }
        // Leaving through Later reports whether an earlier run saved anything.
        DialogResult = ChangesSaved;
    }

    private void CancelRepair()
    {
        var cancellation = _repairCancellation;
        // Repeat requests, such as pressing Cancel and then closing the window, are ignored so
        // that cancellation and the status text happen only once.
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        cancellation.Cancel();
        LaterButton.IsEnabled = false;
        StatusTextBlock.Text = _localization.Get("MediaRepair.Cancelling");
    }

    private string FieldName(RecipeMediaField field) => field switch
    {
        RecipeMediaField.CoverImage => _localization.Get("MediaRepair.CoverImage"),
        RecipeMediaField.StepImage => _localization.Get("MediaRepair.StepImage"),
        _ => _localization.Get("MediaRepair.StepVideo"),
    };

    private sealed record IssueView(string RecipeTitle, string FieldName, string Reference);
}
