/*
 * Holds immutable settings for password generation: length, which character classes to include, a
 * count mode with per-class counts, and character filters. By default it uses 24 characters from
 * all four classes and excludes ambiguous characters.
 */
namespace Pritabex.Security;

public sealed record PasswordGenerationOptions
{
    public int Length { get; init; } = 24;
    public bool IncludeLowercase { get; init; } = true;
    public bool IncludeUppercase { get; init; } = true;
    public bool IncludeDigits { get; init; } = true;
    public bool IncludeSymbols { get; init; } = true;
    public PasswordCharacterCountMode CharacterCountMode { get; init; } = PasswordCharacterCountMode.Minimum;
    public int UppercaseCount { get; init; } = 1;
    public int DigitCount { get; init; } = 1;
    public int SymbolCount { get; init; } = 1;
    public bool ExcludeAmbiguousCharacters { get; init; } = true;
    public string AdditionalAllowedSymbols { get; init; } = string.Empty;
    public string ExcludedCharacters { get; init; } = string.Empty;
}
