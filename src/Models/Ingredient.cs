/*
 * Observable model of one recipe ingredient: an amount, a unit and a name, with three extra form
 * fields (One, Few, Many) for each of the unit and the name. The setters of the amount, unit and
 * name fields also raise a change notification for DisplayText. DisplayText is rebuilt by
 * CzechTextHelper.FormatIngredientLine on every read, so bound views refresh after such a change.
 * OriginalAmount and DisplayText are excluded from JSON.
 */
using System.Text.Json.Serialization;
using JaldeNo.Helpers;

namespace JaldeNo.Models;

public class Ingredient : ObservableObject
{
    private string _id = string.Empty;
    private double _amount;
    private string _unit = string.Empty;
    private string _unitOne = string.Empty;
    private string _unitFew = string.Empty;
    private string _unitMany = string.Empty;
    private string _name = string.Empty;
    private string _nameOne = string.Empty;
    private string _nameFew = string.Empty;
    private string _nameMany = string.Empty;
    private double _originalAmount;

    /// <summary>
    /// Id does not notify DisplayText, unlike the amount, unit and name setters.
    /// </summary>
    public string Id { get => _id; set => SetProperty(ref _id, value); }

    public double Amount
    {
        get => _amount;
        set
        {
            // DisplayText is re-announced only when SetProperty reports that the stored value
            // actually changed.
            if (SetProperty(ref _amount, value))
                OnPropertyChanged(nameof(DisplayText));
        }
    }

    public string Unit
    {
        get => _unit;
        set
        {
            if (SetProperty(ref _unit, value))
                OnPropertyChanged(nameof(DisplayText));
        }
    }

    /// <summary>
    /// The three unit forms notify DisplayText in the same way as Unit does.
    /// </summary>
    public string UnitOne { get => _unitOne; set { if (SetProperty(ref _unitOne, value)) OnPropertyChanged(nameof(DisplayText)); } }
    public string UnitFew { get => _unitFew; set { if (SetProperty(ref _unitFew, value)) OnPropertyChanged(nameof(DisplayText)); } }
    public string UnitMany { get => _unitMany; set { if (SetProperty(ref _unitMany, value)) OnPropertyChanged(nameof(DisplayText)); } }

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
                OnPropertyChanged(nameof(DisplayText));
        }
    }

    /// <summary>
    /// The three name forms notify DisplayText in the same way as Name does.
    /// </summary>
    public string NameOne { get => _nameOne; set { if (SetProperty(ref _nameOne, value)) OnPropertyChanged(nameof(DisplayText)); } }
    public string NameFew { get => _nameFew; set { if (SetProperty(ref _nameFew, value)) OnPropertyChanged(nameof(DisplayText)); } }
    public string NameMany { get => _nameMany; set { if (SetProperty(ref _nameMany, value)) OnPropertyChanged(nameof(DisplayText)); } }

    /// <summary>
    /// Not serialized, so after loading from JSON this holds 0 until other code sets it.
    /// </summary>
    [JsonIgnore]
    public double OriginalAmount { get => _originalAmount; set => SetProperty(ref _originalAmount, value); }

    /// <summary>
    /// Computed on each read and skipped by the serializer, so it is never stored.
    /// </summary>
    [JsonIgnore]
    public string DisplayText => CzechTextHelper.FormatIngredientLine(this);
}
