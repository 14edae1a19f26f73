/*
 * Stores an account's login usage state as a ProtectedPayload that is read and written with the
 * vault key, and the nullable load lets it report that no state exists.
 */
using Pritabex.Security;

namespace Pritabex.Application.Browser;

public interface ILoginUsageStore
{
    Task<ProtectedPayload?> LoadLoginUsageAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default);
    Task SaveLoginUsageAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default);
}
