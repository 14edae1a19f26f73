/*
 * Immutable view-model records that pair sort, type-filter and security-filter options with
 * display labels, and carry per-field password findings and paired-device summaries for display.
 * The device preview builds its label from the last contact time when known, otherwise from the
 * pairing time.
 */
using Pritabex.Application.Vaults;
using Pritabex.Application.Sync;
using Pritabex.App.Localization;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.App.ViewModels;

public sealed record VaultSortChoice(VaultItemSortMode SortMode, string Label);

public sealed record VaultTypeFilterChoice(VaultItemType? ItemType, string Label);

public sealed record VaultSecurityFilterChoice(VaultSecurityFilter Filter, string Label);

public sealed record CompromisedPasswordPreview(
    Guid ItemId,
    string ItemTitle,
    string FieldLabel,
    long Occurrences,
    string OccurrencesLabel)
{
    /// <summary>
    /// Severity is not a constructor parameter, so it defaults to an empty string until an object
    /// initializer sets it.
    /// </summary>
    public string Severity { get; init; } = string.Empty;

    public SecurityFindingLifecycle Lifecycle { get; init; }

    /// <summary>
    /// Names the credential (item and field), not its password.
    /// </summary>
    public string CredentialKey => $"{ItemId:N}/{FieldLabel}";
}

public sealed record SecurityFindingPreview(
    Guid ItemId,
    string ItemTitle,
    string FieldLabel,
    string IssueLabel,
    string Recommendation)
{
    public string Severity { get; init; } = string.Empty;

    public SecurityFindingLifecycle Lifecycle { get; init; }
}

public sealed record PairedDevicePreview(
    PairedDevice Device,
    string Name,
    string Platform,
    string LastSeenLabel)
{
    /// <summary>
    /// Id reads straight from the wrapped device, so it always matches Device.
    /// </summary>
    public Guid Id => Device.Id;

    /// <summary>
    /// A null LastSeenAt picks the pairing-time format string. Either timestamp is converted to
    /// local time and formatted with "g" (short date and time) through LanguageManager.
    /// </summary>
    public static PairedDevicePreview FromDevice(PairedDevice device) =>
        new(
            device,
            device.Name,
            device.Platform,
            device.LastSeenAt?.ToLocalTime() is { } lastSeenAt
                ? LanguageManager.Format("Posljednja veza {0:g}", lastSeenAt)
                : LanguageManager.Format("Uparen {0:g}", device.PairedAt.ToLocalTime()));
}
