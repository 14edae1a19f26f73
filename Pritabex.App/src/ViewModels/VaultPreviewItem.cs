/*
 * Turns a domain vault item into an immutable display record for the preview card and its details
 * sidebar. FromItem picks the tile colors by item type, resolves an icon image and builds each
 * text label through per-type helpers, passing user-facing text through LanguageManager. A locked
 * item gets a fixed subtitle and glyph, no tags, favorite marker, edit control or icon image, and
 * a card opacity of 0.68. The icon image and the fallback glyph always get opposite visibilities,
 * so exactly one of them is shown.
 */
using Pritabex.App.Localization;
using Pritabex.App.Models;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.IO;

namespace Pritabex.App.ViewModels;

/// <summary>
/// Immutable data used by the Home preview card and its Details sidebar.
/// </summary>
public sealed record VaultPreviewItem(
    VaultItem Item,
    string Title,
    string Subtitle,
    string Type,
    string IconGlyph,
    Brush IconBackground,
    Brush IconForeground,
    string UpdatedLabel,
    string TagsLabel,
    Visibility FavoriteVisibility,
    bool IsLocked,
    Visibility LockedVisibility,
    Visibility EditVisibility,
    double CardOpacity,
    ImageSource? SiteIcon,
    Visibility SiteIconVisibility,
    Visibility FallbackIconVisibility)
{
    /// <summary>
    /// Creates a display-only projection from a vault item. The
    /// underlying item remains authoritative and is used for any mutation.
    /// </summary>
    public static VaultPreviewItem FromItem(VaultItem item, string? categoryPath = null, ImageSource? siteIcon = null, bool isLocked = false)
    {
        // Colors come from the type alone, so a locked item keeps the same tile colors as an
        // unlocked one.
        var (background, foreground) = GetIconPalette(item.Type);
        // The conditional binds looser than ??, so a locked item always gets null here. Otherwise
        // the item's own icon bytes win, and the siteIcon argument is used only when they are
        // absent or fail to decode.
        var displaySiteIcon = isLocked ? null : CreateCustomIconImage(item.IconImageData) ?? siteIcon;
        // The type label gains " · path" only for a non-blank category path. A deleted item shows
        // its DeletedAt time, or UpdatedAt if that is null. Tags are sorted case-insensitively
        // before joining.
        return new VaultPreviewItem(
            item,
            item.Title,
            isLocked ? LanguageManager.Text("Zaključano · aktivirajte PRITABEX Pro") : GetSubtitle(item),
            string.IsNullOrWhiteSpace(categoryPath) ? GetTypeLabel(item.Type) : GetTypeLabel(item.Type) + " · " + categoryPath,
            isLocked ? "\uE72E" : VaultItemIconCatalog.ResolveGlyph(item.IconKey, item.Type),
            background,
            foreground,
            item.IsDeleted
                ? LanguageManager.Format("Obrisano {0:g}", (item.DeletedAt ?? item.UpdatedAt).ToLocalTime())
                : LanguageManager.Format("Izmijenjeno {0:g}", item.UpdatedAt.ToLocalTime()),
            isLocked ? string.Empty : string.Join(" · ", item.Tags.OrderBy(static tag => tag, StringComparer.OrdinalIgnoreCase)),
            isLocked || !item.IsFavorite ? Visibility.Collapsed : Visibility.Visible,
            isLocked,
            isLocked ? Visibility.Visible : Visibility.Collapsed,
            isLocked ? Visibility.Collapsed : Visibility.Visible,
            isLocked ? 0.68 : 1d,
            displaySiteIcon,
            displaySiteIcon is null ? Visibility.Collapsed : Visibility.Visible,
            displaySiteIcon is null ? Visibility.Visible : Visibility.Collapsed);
    }

    private static ImageSource? CreateCustomIconImage(byte[]? data)
    {
        // Null and zero-length data both mean no custom icon.
        if (data is not { Length: > 0 })
        {
            return null;
        }

        // Any decode failure is swallowed and yields null, so the caller falls back to the site
        // icon or the glyph.
        try
        {
            // The read-only stream wraps the byte array and is adapted for BitmapImage.SetSource.
            // Both streams are disposed when the block ends, after SetSource has run.
            using var memory = new MemoryStream(data, writable: false);
            using var stream = memory.AsRandomAccessStream();
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            image.SetSource(stream);
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first matching subtype wins. Several arms fall back with ??, such as a license's vendor
    /// falling back to its product name. A server shows "user@host", or just the host when the
    /// username is blank. Any other subtype gets a generic localized text.
    /// </summary>
    private static string GetSubtitle(VaultItem item) => item switch
    {
        LoginItem login => login.Username,
        SoftwareLicenseItem license => license.Vendor ?? license.ProductName,
        ServerItem server => string.IsNullOrWhiteSpace(server.Username) ? server.Host : server.Username + "@" + server.Host,
        SecureNoteItem note => Truncate(note.Content),
        SecretKeyItem secretKey => secretKey.PublicIdentifier ?? secretKey.KeyKind.ToString(),
        IdentityItem identity => identity.Email ?? identity.FullName,
        PaymentCardItem card => "•••• " + LastFour(card.CardNumber),
        BankAccountItem account => account.BankName ?? MaskIban(account.Iban),
        PasskeyItem passkey => passkey.UserName + " · " + passkey.RelyingPartyId,
        CustomVaultItem custom => GetCustomSubtitle(custom),
        _ => LanguageManager.Text("Šifrirana stavka"),
    };

    /// <summary>
    /// Passkey is the only label not passed through LanguageManager. Unlisted enum values get a
    /// generic label.
    /// </summary>
    public static string GetTypeLabel(VaultItemType type) => type switch
    {
        VaultItemType.Login => LanguageManager.Text("Lozinka"),
        VaultItemType.Passkey => "Passkey",
        VaultItemType.SoftwareLicense => LanguageManager.Text("Softverska licenca"),
        VaultItemType.SecureNote => LanguageManager.Text("Sigurna bilješka"),
        VaultItemType.Identity => LanguageManager.Text("Identitet i adresa"),
        VaultItemType.PaymentCard => LanguageManager.Text("Platna kartica"),
        VaultItemType.BankAccount => LanguageManager.Text("Bankovni račun"),
        VaultItemType.Server => LanguageManager.Text("Server"),
        VaultItemType.SshKey => LanguageManager.Text("SSH ključ"),
        VaultItemType.ApiCredential => LanguageManager.Text("API / sigurni ključ"),
        VaultItemType.Custom => LanguageManager.Text("Prilagođena stavka"),
        _ => LanguageManager.Text("Stavka"),
    };

    /// <summary>
    /// Provides per-type glyph and tiled-background colors so preview cards are
    /// visually distinct even before a favorite indicator or type label is read.
    /// </summary>
    private static (Brush Background, Brush Foreground) GetIconPalette(VaultItemType type) => type switch
    {
        VaultItemType.Login => Palette(79, 140, 255),        // blue – standard credential lock
        VaultItemType.Passkey => Palette(139, 92, 246),      // violet – WebAuthn authenticator
        VaultItemType.SoftwareLicense => Palette(230, 162, 60),  // amber – license / key
        VaultItemType.SecureNote => Palette(22, 138, 156),       // teal – encrypted note
        VaultItemType.Identity => Palette(59, 130, 246),         // blue – personal identity
        VaultItemType.PaymentCard => Palette(34, 197, 94),       // green – payment card
        VaultItemType.BankAccount => Palette(16, 185, 129),      // emerald – banking
        VaultItemType.Server => Palette(6, 182, 212),            // cyan – server / network
        VaultItemType.SshKey => Palette(245, 115, 22),           // orange – secure key material
        VaultItemType.ApiCredential => Palette(236, 72, 153),     // pink – API secret
        VaultItemType.Custom => Palette(100, 116, 139),          // slate – extensible item type
        _ => Palette(120, 87, 217),                              // purple – generic catch-all
    };

    /// <summary>
    /// The background uses alpha 50 of 255 and the foreground is fully opaque in the same RGB.
    /// Login, for example, gets a translucent blue tile behind an opaque blue glyph.
    /// </summary>
    private static (Brush, Brush) Palette(byte red, byte green, byte blue) =>
        (new SolidColorBrush(Windows.UI.Color.FromArgb(50, red, green, blue)),
         new SolidColorBrush(Windows.UI.Color.FromArgb(255, red, green, blue)));

    /// <summary>
    /// The cut to 70 characters happens before line endings become spaces, so a CRLF counts as two
    /// characters. A 100-character note shows its first 70 characters plus "…", while exactly 70
    /// characters are kept unchanged.
    /// </summary>
    private static string Truncate(string value) => value.Length > 70 ? value[..70].ReplaceLineEndings(" ") + "…" : value.ReplaceLineEndings(" ");
    /// <summary>
    /// Values of four characters or fewer are returned whole. "4111111111111111" gives "1111".
    /// </summary>
    private static string LastFour(string value) => value.Length > 4 ? value[^4..] : value;

    private static string GetCustomSubtitle(CustomVaultItem item)
    {
        // Password fields are skipped, so their values never reach the subtitle.
        var firstValue = item.Fields.FirstOrDefault(candidate => candidate.FieldType != CustomFieldType.Password && !string.IsNullOrWhiteSpace(candidate.Value));
        if (firstValue is null)
        {
            // This count includes password fields. Zero fields takes the plural form.
            return item.Fields.Count is 1
                ? LanguageManager.Text("1 prilagođeno polje")
                : LanguageManager.Format("{0} prilagođenih polja", item.Fields.Count);
        }

        // A checkbox reads "yes" only when its value parses as a boolean true, ignoring case.
        // Unparsable values read "no".
        var display = firstValue.FieldType == CustomFieldType.Checkbox
            ? bool.TryParse(firstValue.Value, out var value) && value ? LanguageManager.Text("Da") : LanguageManager.Text("Ne")
            : Truncate(firstValue.Value);
        return firstValue.Label + ": " + display;
    }

    /// <summary>
    /// Spaces are removed before taking the last four characters, so "HR12 3456 7890" shows "••••
    /// 7890". A blank or null IBAN falls back to the generic bank-account label.
    /// </summary>
    private static string MaskIban(string? value) => string.IsNullOrWhiteSpace(value)
        ? LanguageManager.Text("Bankovni račun")
        : "•••• " + LastFour(value.Replace(" ", string.Empty, StringComparison.Ordinal));
}
