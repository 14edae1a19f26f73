/*
 * Describes a template for new vault items: its type, group, icon glyph, accent color and optional
 * prefilled values. It derives a localized name, picks a default bucket from the item type, builds
 * icon brushes, and turns field templates into new custom fields with localized labels.
 */
using Pritabex.App.Localization;
using Pritabex.Domain;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Pritabex.App.Models;

public sealed record VaultItemTemplateDefinition(
    string Id,
    string GroupId,
    string SourceName,
    VaultItemType ItemType,
    string Glyph,
    Color AccentColor,
    string? SuggestedTitle = null,
    string? Website = null,
    string? ServerProtocol = null,
    int? ServerPort = null,
    IReadOnlyList<VaultItemTemplateField>? FieldTemplates = null)
{
    public string Name => LanguageManager.Text(SourceName);

    /// <summary>
    /// Custom items are routed by GroupId: a Custom template in group "travel" lands in the
    /// identities bucket, while an unknown group falls back to the custom bucket.
    /// </summary>
    public Guid SuggestedBucketId =>
        ItemType switch
        {
            VaultItemType.Login => DefaultVaultBuckets.PasswordsId,
            VaultItemType.Passkey => DefaultVaultBuckets.PasskeysId,
            VaultItemType.SoftwareLicense => DefaultVaultBuckets.LicensesId,
            VaultItemType.SshKey or VaultItemType.ApiCredential => DefaultVaultBuckets.KeysId,
            VaultItemType.SecureNote => DefaultVaultBuckets.NotesId,
            VaultItemType.Identity => DefaultVaultBuckets.IdentitiesId,
            VaultItemType.BankAccount or VaultItemType.PaymentCard => DefaultVaultBuckets.PaymentsId,
            VaultItemType.Server => DefaultVaultBuckets.ServersId,
            VaultItemType.Custom => GroupId switch
            {
                "identity" or "permits" or "travel" => DefaultVaultBuckets.IdentitiesId,
                "computer" => DefaultVaultBuckets.ServersId,
                "cards" or "finance" => DefaultVaultBuckets.PaymentsId,
                _ => DefaultVaultBuckets.CustomId
            },
            _ => DefaultVaultBuckets.CustomId
        };

    /// <summary>
    /// Alpha 52 of 255 gives a translucent tint of the accent color behind the glyph; each read
    /// creates a new brush.
    /// </summary>
    public Brush IconBackground => new SolidColorBrush(Color.FromArgb(52, AccentColor.R, AccentColor.G, AccentColor.B));

    public Brush IconForeground => new SolidColorBrush(AccentColor);

    /// <summary>
    /// A null FieldTemplates yields an empty list, and each call builds new field objects.
    /// </summary>
    public IReadOnlyList<CustomItemField> CreateFields() =>
        (FieldTemplates ?? Array.Empty<VaultItemTemplateField>())
        .Select(field => new CustomItemField
        {
            Label = LanguageManager.Text(field.SourceLabel),
            FieldType = field.FieldType,
            Value = field.Value
        })
        .ToList();
}
