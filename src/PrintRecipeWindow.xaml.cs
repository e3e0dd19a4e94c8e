/*
 * Shows a print preview of one recipe, rebuilt from the four checkbox options whenever one
 * changes, and prints that same document. The constructor sets _isReady only after
 * InitializeComponent, so checkbox events raised while the XAML loads do nothing; then it builds
 * the first preview. The ingredients-only and steps-only boxes clear each other. Printing resizes
 * the previewed document to the chosen printer's printable area before sending it.
 */
using System.Windows;
using System.Windows.Documents;
using JaldeNo.Models;
using JaldeNo.Services;

namespace JaldeNo;

public partial class PrintRecipeWindow : Window
{
    private readonly Recipe _recipe;
    private readonly PrintDocumentBuilder _documentBuilder = new();
    /// <summary>
    /// Last document built and shown in the preview; printing uses and resizes this same instance.
    /// Null until the first build.
    /// </summary>
    private FlowDocument? _document;
    /// <summary>
    /// False until the constructor has run InitializeComponent; the handlers return early while it
    /// is false.
    /// </summary>
    private bool _isReady;

    public PrintRecipeWindow(Recipe recipe)
    {
        _recipe = recipe;

        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);

        _isReady = true;
        BuildDocument();
    }

    /// <summary>
    /// The null-conditional covers controls not yet created; unchecked and indeterminate both read
    /// as false.
    /// </summary>
    private bool IncludeImages => IncludeImagesCheckBox?.IsChecked == true;
    private bool CompactMode => CompactModeCheckBox?.IsChecked == true;
    private bool IngredientsOnly => IngredientsOnlyCheckBox?.IsChecked == true;
    private bool StepsOnly => StepsOnlyCheckBox?.IsChecked == true;

    private PrintDocumentOptions CurrentOptions => new()
    {
        IncludeImages = IncludeImages,
        CompactMode = CompactMode,
        IngredientsOnly = IngredientsOnly,
        StepsOnly = StepsOnly
    };

    private void BuildDocument()
    {
        if (!_isReady || PreviewViewer == null)
        {
            return;
        }

        // A new document is built on every change, so print sizing set on an earlier one is not
        // kept.
        _document = _documentBuilder.Build(_recipe, CurrentOptions);
        PreviewViewer.Document = _document;
    }

    private void RefreshPreview()
    {
        if (!_isReady)
        {
            return;
        }

        BuildDocument();
    }

    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        RefreshPreview();
    }

    private void IngredientsOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isReady)
        {
            return;
        }

        // Checking one limit clears the other, so at most one of ingredients-only and steps-only
        // is applied.
        if (IngredientsOnlyCheckBox.IsChecked == true)
        {
            StepsOnlyCheckBox.IsChecked = false;
        }

        RefreshPreview();
    }

    private void StepsOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isReady)
        {
            return;
        }

        if (StepsOnlyCheckBox.IsChecked == true)
        {
            IngredientsOnlyCheckBox.IsChecked = false;
        }

        RefreshPreview();
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null)
        {
            return;
        }

        var dialog = new System.Windows.Controls.PrintDialog();

        if (dialog.ShowDialog() == true)
        {
            // The printable area replaces the preview's page size on the shared document.
            _document.PageWidth = dialog.PrintableAreaWidth;
            _document.PageHeight = dialog.PrintableAreaHeight;

            // Compact mode uses 30 units of padding on every side, otherwise 40.
            _document.PagePadding = CompactMode
                ? new Thickness(30)
                : new Thickness(40);

            // One column as wide as the page keeps the flow document from splitting the page into
            // columns.
            _document.ColumnGap = 0;
            _document.ColumnWidth = dialog.PrintableAreaWidth;

            // FlowDocument exposes DocumentPaginator only through this interface, hence the typed
            // variable.
            IDocumentPaginatorSource paginatorSource = _document;
            dialog.PrintDocument(
                paginatorSource.DocumentPaginator,
                _recipe.Title);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
