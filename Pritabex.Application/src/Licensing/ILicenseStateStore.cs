/*
 * Persists an account's license state as a ProtectedPayload and needs the vault key both to load
 * and to save. LoadLicenseStateAsync has a nullable result, so callers must handle the case where
 * no state has been stored yet.
 */
using Pritabex.Security;

namespace Pritabex.Application.Licensing;

public interface ILicenseStateStore
{
    Task<ProtectedPayload?> LoadLicenseStateAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);

    Task SaveLicenseStateAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        ProtectedPayload state,
        CancellationToken cancellationToken = default);
}
