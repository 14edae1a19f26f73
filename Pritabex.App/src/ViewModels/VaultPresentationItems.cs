/*
 * Builds display-ready records for vault categories, buckets and filter pickers by turning domain
 * VaultCategory values into localized labels, icon glyphs and brushes. Each of the two factory
 * methods resolves the stored hex colour with its own parser, and both fall back to the same
 * default colour. From that one accent they derive a translucent background brush and an opaque
 * foreground brush. The other records are plain value-and-label pairs.
 */
using Pritabex.App.Localization;
using Pritabex.Domain;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System.Globalization;

namespace Pritabex.App.ViewModels;

public sealed record CategoryPreviewItem(
    VaultCategory Category,
    string Name,
    string ParentLabel,
    string ItemCountLabel,
    string Color,
    string IconGlyph,
    Brush IconBackground,
    Brush IconForeground)
{
    /// <summary>
    /// A null parentName selects the top-level label. An itemCount of exactly 1 uses the singular
    /// text, and 0 or any other count goes through the formatted plural.
    /// </summary>
    public static CategoryPreviewItem FromCategory(VaultCategory category, string? parentName, int itemCount)
    {
        // The fallback hex is also stored in the Color field, so that field is never null even
        // when the category has no colour.
        var color = category.Color ?? "#4F8CFF";
        var accent = ParseColor(color);
        var parentLabel = parentName is null ? LanguageManager.Text("Glavna kategorija") : LanguageManager.Format("Unutar: {0}", parentName);
        var itemCountLabel = itemCount == 1 ? LanguageManager.Text("1 stavka") : LanguageManager.Format("{0} stavki", itemCount);

        // Both brushes share the accent RGB. The background alpha of 0x32 (50 of 255) gives only a
        // faint tint behind the glyph.
        return new CategoryPreviewItem(
            category,
            category.Name,
            parentLabel,
            itemCountLabel,
            color,
            category.Icon switch
            {
                "Work" => "\uE821",
                "Server" => "\uE950",
                "Globe" => "\uE774",
                "Personal" => "\uE77B",
                _ => "\uE8B7"
            },
            new SolidColorBrush(ColorHelper.FromArgb(0x32, accent.R, accent.G, accent.B)),
            new SolidColorBrush(ColorHelper.FromArgb(0xFF, accent.R, accent.G, accent.B)));
    }

    /// <summary>
    /// Trims whitespace and leading '#' characters, then accepts exactly six hex digits. For
    /// example, " #1A2B3C " gives R=0x1A, G=0x2B and B=0x3C through the 16- and 8-bit shifts.
    /// Three-digit input, eight-digit input with alpha, or any non-hex input returns the fallback.
    /// </summary>
    private static Windows.UI.Color ParseColor(string value)
    {
        var normalized = value.Trim().TrimStart('#');
        if (normalized.Length == 6 && uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return ColorHelper.FromArgb(0xFF, (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
        }

        return ColorHelper.FromArgb(0xFF, 0x4F, 0x8C, 0xFF);
    }
}

/// <summary>
/// IsUncategorized defaults to false, so only a choice that sets it explicitly is flagged.
/// </summary>
public sealed record CategoryFilterChoice(Guid? CategoryId, string Label, bool IsUncategorized = false);

public sealed record BucketPreviewItem(
    VaultCategory Bucket,
    string Name,
    string Summary,
    string IconGlyph,
    Brush IconBackground,
    Brush IconForeground,
    bool IsVisibleInSidebar)
{
    /// <summary>
    /// The summary puts item and category counts into one localized format with no singular case.
    /// Sidebar visibility is copied straight from the bucket.
    /// </summary>
    public static BucketPreviewItem FromBucket(VaultCategory bucket, string displayName, int itemCount, int categoryCount)
    {
        var accent = ParseColor(bucket.Color ?? "#4F8CFF");
        return new BucketPreviewItem(
            bucket,
            displayName,
            LanguageManager.Format("{0} stavki · {1} kategorija", itemCount, categoryCount),
            bucket.Icon switch
            {
                "Password" => "\uE8D7",
                "Passkey" => "\uE928",
                "Key" => "\uF760",
                "License" => "\uE8EF",
                "Note" => "\uE70B",
                "Identity" => "\uE77B",
                "Payment" => "\uE8C7",
                "Server" => "\uE950",
                "Folder" => "\uE8B7",
                _ => "\uE8FD"
            },
            new SolidColorBrush(ColorHelper.FromArgb(0x32, accent.R, accent.G, accent.B)),
            new SolidColorBrush(ColorHelper.FromArgb(0xFF, accent.R, accent.G, accent.B)),
            bucket.IsVisibleInSidebar);
    }

    /// <summary>
    /// Reads the hex pairs at character positions 1–2, 3–4 and 5–6, so the first character is
    /// skipped without being checked. A string shorter than seven characters, or a non-hex pair,
    /// throws, and the catch returns the fallback. Characters after the seventh are ignored.
    /// </summary>
    private static Windows.UI.Color ParseColor(string value)
    {
        try
        {
            return ColorHelper.FromArgb(
                0xFF,
                Convert.ToByte(value[1..3], 16),
                Convert.ToByte(value[3..5], 16),
                Convert.ToByte(value[5..7], 16));
        }
        catch
        {
            return ColorHelper.FromArgb(0xFF, 0x4F, 0x8C, 0xFF);
        }
    }
}

public sealed record TagFilterChoice(string Tag, string Label);

public sealed record VaultViewModeChoice(VaultViewMode ViewMode, string Label);
