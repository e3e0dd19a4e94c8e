/*
 * Observable recipe model for System.Text.Json: metadata, categories, tags, servings, cover image,
 * and observable ingredient and step collections. Slug is the identity and is exposed again as Id,
 * while the JSON property named "id" maps to LegacyId. The derived display strings are not
 * serialized, and the setters they depend on re-announce them. NormalizeCategories and
 * NormalizeTags replace the lists with trimmed, de-duplicated copies. NormalizeCategories also
 * keeps the single Category equal to the first category.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using JaldeNo.Services;

namespace JaldeNo.Models;

public class Recipe : ObservableObject
{
    /// <summary>
    /// Latest schema number. SchemaVersion itself starts at 0, and nothing in this class raises it
    /// to this value.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    private int _schemaVersion;
    private string _recipeId = string.Empty;
    private string _slug = string.Empty;
    private string? _legacyId;
    private DateTimeOffset? _createdUtc;
    private DateTimeOffset? _modifiedUtc;
    private string _sourceUrl = string.Empty;
    private string _sourceType = string.Empty;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private string _category = string.Empty;
    private List<string> _categories = [];
    private List<string> _tags = [];
    private string _author = string.Empty;
    private string _authorEmail = string.Empty;
    private bool _isFavorite;
    /// <summary>
    /// Recipes are shown on the web unless this is turned off.
    /// </summary>
    private bool _showOnWeb = true;
    private int _servings;
    private string _coverImage = string.Empty;
    private ObservableCollection<Ingredient> _ingredients = [];
    private ObservableCollection<RecipeStep> _steps = [];
    private int _originalServings;
    private string _folderPath = string.Empty;

    public int SchemaVersion { get => _schemaVersion; set => SetProperty(ref _schemaVersion, value); }
    public string RecipeId { get => _recipeId; set => SetProperty(ref _recipeId, value); }

    public string Slug
    {
        get => _slug;
        set
        {
            // Id reads Slug, so a change to Slug must also notify listeners bound to Id.
            if (SetProperty(ref _slug, value))
                OnPropertyChanged(nameof(Id));
        }
    }

    /// <summary>
    /// Alias for Slug that is skipped by JSON: setting Id writes Slug, and only Slug is stored.
    /// </summary>
    [JsonIgnore]
    public string Id
    {
        get => Slug;
        set => Slug = value;
    }

    /// <summary>
    /// Bound to the JSON key "id", which is separate from the Id alias above; a null value is left
    /// out when writing.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyId { get => _legacyId; set => SetProperty(ref _legacyId, value); }

    public DateTimeOffset? CreatedUtc { get => _createdUtc; set => SetProperty(ref _createdUtc, value); }
    public DateTimeOffset? ModifiedUtc { get => _modifiedUtc; set => SetProperty(ref _modifiedUtc, value); }
    public string SourceUrl { get => _sourceUrl; set => SetProperty(ref _sourceUrl, value); }
    public string SourceType { get => _sourceType; set => SetProperty(ref _sourceType, value); }

    public string Title
    {
        get => _title;
        set
        {
            // DisplayTitle depends on both Title and IsFavorite, so both setters re-announce it.
            if (SetProperty(ref _title, value))
                OnPropertyChanged(nameof(DisplayTitle));
        }
    }

    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    /// <summary>
    /// The setter notifies only when the whole list is replaced; adding to the existing list raises
    /// nothing, which is why NormalizeCategories notifies explicitly.
    /// </summary>
    public List<string> Categories
    {
        get => _categories;
        set
        {
            if (SetProperty(ref _categories, value))
                OnPropertyChanged(nameof(CategoriesDisplay));
        }
    }

    public List<string> Tags
    {
        get => _tags;
        set
        {
            if (SetProperty(ref _tags, value))
                OnPropertyChanged(nameof(TagsDisplay));
        }
    }

    public string Author { get => _author; set => SetProperty(ref _author, value); }
    public string AuthorEmail { get => _authorEmail; set => SetProperty(ref _authorEmail, value); }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (SetProperty(ref _isFavorite, value))
                OnPropertyChanged(nameof(DisplayTitle));
        }
    }

    public bool ShowOnWeb { get => _showOnWeb; set => SetProperty(ref _showOnWeb, value); }
    public int Servings { get => _servings; set => SetProperty(ref _servings, value); }
    public string CoverImage { get => _coverImage; set => SetProperty(ref _coverImage, value); }
    /// <summary>
    /// Replacing the collection notifies here; item additions and removals are reported by the
    /// ObservableCollection itself.
    /// </summary>
    public ObservableCollection<Ingredient> Ingredients { get => _ingredients; set => SetProperty(ref _ingredients, value); }
    public ObservableCollection<RecipeStep> Steps { get => _steps; set => SetProperty(ref _steps, value); }

    /// <summary>
    /// Not serialized, so it is 0 after loading until other code sets it.
    /// </summary>
    [JsonIgnore]
    public int OriginalServings { get => _originalServings; set => SetProperty(ref _originalServings, value); }

    [JsonIgnore]
    public string FolderPath { get => _folderPath; set => SetProperty(ref _folderPath, value); }

    /// <summary>
    /// Example: IsFavorite true and Title "Soup" give "★ Soup".
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => IsFavorite ? "★ " + Title : Title;

    /// <summary>
    /// Example: ["Soup", "Quick"] gives "Soup, Quick"; an empty list gives the localized
    /// "Recipe.Other" text.
    /// </summary>
    [JsonIgnore]
    public string CategoriesDisplay => Categories.Count > 0 
        ? string.Join(", ", Categories) 
        : AppServices.Localization.Get("Recipe.Other");

    [JsonIgnore]
    public string TagsDisplay => Tags.Count > 0 
        ? string.Join(", ", Tags) 
        : "—";

    public override string ToString() => DisplayTitle;

    /// <summary>
    /// Zajistí, že Categories obsahuje alespoň jednu kategorii.
    /// Pokud ne, použije se legacy Category nebo "Ostatní".
    /// </summary>
    public void NormalizeCategories()
    {
        // Guards against a null list, for example one set by deserialization, before LINQ runs
        // over it.
        if (Categories == null)
            Categories = [];

        // Odstraň prázdné kategorie
        Categories = Categories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct().ToList();

        // Pokud je Categories prázdné, použij Category nebo "Ostatní"
        if (Categories.Count == 0)
        {
            // An empty list falls back to the trimmed Category, or else to the localized
            // "Recipe.Other" text, so the list always ends with one entry.
            if (!string.IsNullOrWhiteSpace(Category))
                Categories.Add(Category.Trim());
            else
                Categories.Add(AppServices.Localization.Get("Recipe.Other"));
        }

        // Category is overwritten with the first entry, so it always equals Categories[0] after
        // normalizing.
        Category = Categories.FirstOrDefault() ?? AppServices.Localization.Get("Recipe.Other");
        // Needed because the Add calls above change the list in place without going through the
        // setter.
        OnPropertyChanged(nameof(CategoriesDisplay));
    }

    /// <summary>
    /// Zajistí, že Tags je validní a vyčištěný.
    /// </summary>
    public void NormalizeTags()
    {
        if (Tags == null)
            Tags = [];

        // Example: ["b ", "a", "b", ""] becomes ["a", "b"]. Tags are trimmed, de-duplicated
        // case-sensitively and sorted with the default string comparer.
        Tags = Tags.Where(t => !string.IsNullOrWhiteSpace(t))
                   .Select(t => t.Trim())
                   .Distinct()
                   .OrderBy(t => t)
                   .ToList();
        
        OnPropertyChanged(nameof(TagsDisplay));
    }
}
