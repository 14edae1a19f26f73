/*
 * Holds a fixed list of icon choices for vault items, each pairing a lookup key with a glyph and a
 * label translated through the language manager on each read. Stored keys are turned into glyphs
 * here, falling back to a default chosen by item type.
 */
using Pritabex.Domain;

namespace Pritabex.App.Models;

public sealed record VaultItemIconOption(string Key, string SourceLabel, string Glyph)
{
    public string Label => Localization.LanguageManager.Text(SourceLabel);
}

public static class VaultItemIconCatalog
{
    public static IReadOnlyList<VaultItemIconOption> Options { get; } =
    [
        new("globe", "Web", "\uE774"),
        new("key", "Ključ", "\uE192"),
        new("lock", "Pritabex", "\uE72E"),
        new("card", "Kartica", "\uE8C7"),
        new("person", "Osoba", "\uE77B"),
        new("server", "Server", "\uE950"),
        new("note", "Bilješka", "\uE70B"),
        new("shield", "Zaštita", "\uE83D"),
        new("mail", "E-mail", "\uE715"),
        new("phone", "Telefon", "\uE717"),
        new("folder", "Mapa", "\uE8B7"),
        new("star", "Zvjezdica", "\uE735")
    ];

    /// <summary>
    /// Several types share a key, such as SshKey and ApiCredential with Login; unlisted types get
    /// "lock". Every key returned here exists in Options.
    /// </summary>
    public static string DefaultKey(VaultItemType type) => type switch
    {
        VaultItemType.Login => "key",
        VaultItemType.PaymentCard => "card",
        VaultItemType.SecureNote => "note",
        VaultItemType.Identity => "person",
        VaultItemType.SoftwareLicense => "card",
        VaultItemType.Server => "server",
        VaultItemType.SshKey or VaultItemType.ApiCredential => "key",
        _ => "lock"
    };

    public static string ResolveGlyph(string? key, VaultItemType type)
    {
        // A null or blank key falls back to the type's default.
        var resolvedKey = string.IsNullOrWhiteSpace(key) ? DefaultKey(type) : key!;
        // Matching ignores case, so "GLOBE" finds "globe"; an unknown key such as "x" on a Server
        // item yields the "server" glyph.
        return Options.FirstOrDefault(option =>
                string.Equals(option.Key, resolvedKey, StringComparison.OrdinalIgnoreCase))?.Glyph
            ?? Options.First(option => option.Key == DefaultKey(type)).Glyph;
    }
}

public sealed record VaultItemTemplateGroup(string Id, string SourceName)
{
    public string Name => Localization.LanguageManager.Text(SourceName);
}

public sealed record VaultItemTemplateField(string SourceLabel, CustomFieldType FieldType, string Value = "");
