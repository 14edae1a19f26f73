namespace Pritabex.Application.Licensing;

/// <summary>
/// In-process entitlement result.
/// </summary>
public sealed record LicenseStatus(
    LicenseValidationState State,
    bool HasUnlimitedItems,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    string? DeviceName,
    string? KeyFingerprint,
    DateTimeOffset? LicenseExpiresAt = null,
    bool HasCommercialExpirationClaim = false,
    IReadOnlyList<string>? Capabilities = null)
{
    /// <summary>
    /// Every tier grants companion sync; the tier only sets how many devices DeviceSyncService
    /// lets pair (Free one, unlimited items five).
    /// </summary>
    public bool CanUseSyncCompanion => true;

    /// <summary>
    /// Free has no unlimited items, no dates, device or fingerprint, and no commercial expiration
    /// claim.
    /// </summary>
    public static LicenseStatus Free { get; } = new(
        LicenseValidationState.Free,
        false,
        null,
        null,
        null,
        null,
        null,
        false);
}
