/*
 * Validates recipes before publishing and, only when issues are found, lists them in a modal
 * window with a summary of counts. Confirm returns true if there are no issues or the user presses
 * Continue.
 */
using System.Windows;
using JaldeNo.Models;
using JaldeNo.Services;
using System.Collections.Generic;

namespace JaldeNo;

public partial class PublicationValidationWindow : Window
{
    public PublicationValidationWindow(RecipePublicationValidationResult result)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);

        IssuesListView.ItemsSource = result.Issues;
        SummaryTextBlock.Text = AppServices.Localization.Format(
            "PublicationCheck.Summary",
            result.PublishedRecipeCount,
            result.AffectedRecipeCount,
            result.Issues.Count);
    }

    public static bool Confirm(Window? owner, IEnumerable<Recipe> recipes)
    {
        var validator = new RecipePublicationValidationService();
        var result = validator.Validate(recipes);

        if (!result.HasIssues)
        {
            return true;
        }

        var window = new PublicationValidationWindow(result) { Owner = owner };
        // Closing the window any other way leaves DialogResult unset, so ShowDialog returns false
        // and Confirm returns false.
        return window.ShowDialog() == true;
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
