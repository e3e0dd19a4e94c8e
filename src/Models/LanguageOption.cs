/*
 * Pairs a language code with its shown name; ToString returns the name.
 */
namespace JaldeNo.Models;

public class LanguageOption
{
    public string Code { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public override string ToString() => DisplayName;
}
