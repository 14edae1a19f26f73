using System.Security.Cryptography;
using System.Text.Json;
using Pritabex.Application.Accounts;

namespace Pritabex.Application.Licensing;

public sealed partial class LicenseManager
{
    private LocalAccountSession? _session;

    /// <summary>
    /// Binds the unlocked session, so status reads after unlock need not pass it again.
    /// </summary>
    public Task InitializeAsync(LocalAccountSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        return Task.CompletedTask;
    }

    public Task<LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => GetStatusAsync(_session ?? throw new InvalidOperationException("Licenca nije inicijalizirana."), cancellationToken);

    /// <summary>
    /// Judges the stored state offline. Only a lease whose signature and claims still verify can
    /// license; the stored bounds may shorten the signed ones (suspension, confirmed expiry) but
    /// never lengthen them.
    /// </summary>
    private LicenseStatus ValidateCachedState(LicenseState? state, DateTimeOffset now)
    {
        if (state is null ||
            string.IsNullOrWhiteSpace(state.LeaseToken) ||
            state.ExpiresAt is not { } storedExpiresAt ||
            state.GraceUntil is not { } storedGraceUntil)
        {
            return LicenseStatus.Free;
        }

        // The clock never counts as earlier than the highest time already seen, so winding it
        // back cannot extend a lease.
        var trustedNow = Max(state.MaximumObservedUtc, now);
        ValidatedLease lease;
        try
        {
            lease = ValidateLease(state.LeaseToken, null, trustedNow);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or
            CryptographicException or InvalidDataException or KeyNotFoundException or
            InvalidOperationException or ArgumentException)
        {
            return new LicenseStatus(LicenseValidationState.Invalid, false, null, null, null, state.KeyFingerprint);
        }

        var expiresAt = storedExpiresAt < lease.ExpiresAt ? storedExpiresAt : lease.ExpiresAt;
        var graceUntil = storedGraceUntil < lease.GraceUntil ? storedGraceUntil : lease.GraceUntil;
        var validation = trustedNow < expiresAt ? LicenseValidationState.Licensed
            : trustedNow < graceUntil ? LicenseValidationState.OfflineGrace
            : state.ServerConfirmedExpiredAt is not null ? LicenseValidationState.Expired
            : LicenseValidationState.RequiresOnlineValidation;
        var hasUnlimitedItems =
            validation is LicenseValidationState.Licensed or LicenseValidationState.OfflineGrace &&
            lease.Capabilities.Contains(UnlimitedItemsCapability, StringComparer.Ordinal);
        return new LicenseStatus(
            validation,
            hasUnlimitedItems,
            expiresAt,
            graceUntil,
            state.DeviceName,
            state.KeyFingerprint,
            state.LicenseExpiresAt,
            state.HasCommercialExpirationClaim,
            lease.Capabilities);
    }
}
