/*
 * Turns raw text from an item editor's fields into tags, a website list and a port. Blank input
 * gives an empty or null result, and bad input throws ArgumentException or FormatException.
 */
namespace Pritabex.Application.Vaults;

/// <summary>
/// Parsing/normalizacija unosa UI editor dijaloga.
/// </summary>
public static class VaultItemEditorInputPolicy
{
    public const int MaximumTagCount = 32;
    public const int MaximumTagLength = 40;

    /// <summary>Parsira razdvojene tagove u case-insensitive jedinstven skup.</summary>
    public static HashSet<string> ParseTags(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Splits on commas, trims each entry and drops empty ones. Duplicates that differ only in
        // case keep the first spelling. Limits are checked after de-duplication, so "a, A, b"
        // counts as 2 tags.
        HashSet<string> tags = value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (tags.Count > MaximumTagCount || tags.Any(static tag => tag.Length > MaximumTagLength))
        {
            throw new ArgumentException($"Možete dodati najviše {MaximumTagCount} oznake, a svaka može imati najviše {MaximumTagLength} znakova.");
        }

        return tags;
    }

    /// <summary>Parsira uneseni URL; prazna vrijednost znači bez web adrese.</summary>
    public static IReadOnlyList<Uri> ParseWebsite(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        // Any absolute URI is accepted; the scheme is not restricted.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? website))
        {
            throw new FormatException("Web adresa mora biti potpuna, npr. https://example.com.");
        }

        return [website];
    }

    /// <summary>Parsira vrijednost port polja; prazna vrijednost = null.</summary>
    public static int? ParsePort(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parsed with int.TryParse, so the current culture applies; 0 and values above 65535 are
        // rejected.
        if (!int.TryParse(value, out int port) || port is < 1 or > 65535)
        {
            throw new FormatException("Port mora biti broj između 1 i 65535.");
        }

        return port;
    }
}
