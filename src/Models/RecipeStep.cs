using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace JaldeNo.Models;

/// <summary>
/// One step of a recipe. TextTemplate may hold {key} placeholders that IngredientRefs map to
/// ingredient ids; RenderedText is the template with those placeholders filled in.
/// </summary>
public class RecipeStep : ObservableObject
{
    private int _id;
    private string _title = string.Empty;
    private string _textTemplate = string.Empty;
    private string _renderedText = string.Empty;
    private string _image = string.Empty;
    private string _video = string.Empty;
    private int? _timerSeconds;
    private ObservableCollection<IngredientRef> _ingredientRefs = [];

    public int Id { get => _id; set => SetProperty(ref _id, value); }
    public string Title { get => _title; set => SetProperty(ref _title, value); }

    public string TextTemplate
    {
        get => _textTemplate;
        set
        {
            if (SetProperty(ref _textTemplate, value))
                OnPropertyChanged(nameof(Text));
        }
    }

    public string RenderedText
    {
        get => _renderedText;
        set
        {
            if (SetProperty(ref _renderedText, value))
                OnPropertyChanged(nameof(Text));
        }
    }

    public string Image { get => _image; set => SetProperty(ref _image, value); }
    public string Video { get => _video; set => SetProperty(ref _video, value); }
    public int? TimerSeconds { get => _timerSeconds; set => SetProperty(ref _timerSeconds, value); }
    public ObservableCollection<IngredientRef> IngredientRefs { get => _ingredientRefs; set => SetProperty(ref _ingredientRefs, value); }

    /// <summary>
    /// The text shown to the user: the rendered text once it is filled, else the template.
    /// </summary>
    [JsonIgnore]
    public string Text => string.IsNullOrEmpty(RenderedText) ? TextTemplate : RenderedText;
}

/// <summary>
/// Maps a placeholder key of a step template to the id of an ingredient.
/// </summary>
public class IngredientRef
{
    public string Key { get; set; } = string.Empty;
    public string IngredientId { get; set; } = string.Empty;
}
