/*
 * Entitlement provider that grants unlimited vault items to every session.
 */
using Pritabex.Application.Accounts;

namespace Pritabex.Application.Licensing;

public sealed class UnlimitedVaultEntitlementProvider : IVaultEntitlementProvider
{
    public Task<bool> HasUnlimitedItemsAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        cancellationToken.ThrowIfCancellationRequested();
        // The result ignores the session's content; only null and cancellation are rejected.
        return Task.FromResult(true);
    }
}
