/*
 * Declares the record pairing a language code with its display name.
 */
namespace Pritabex.App.Localization;

public sealed record SupportedLanguage(string Code, string DisplayName);
