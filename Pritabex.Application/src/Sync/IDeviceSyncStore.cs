/*
 * Persists an account's device sync state as a ProtectedPayload under the vault key. The load
 * result is nullable when nothing is stored, and each save passes the whole state object.
 */
using Pritabex.Security;

namespace Pritabex.Application.Sync;

public interface IDeviceSyncStore
{
    Task<ProtectedPayload?> LoadDeviceSyncStateAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);

    Task SaveDeviceSyncStateAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        ProtectedPayload state,
        CancellationToken cancellationToken = default);
}
