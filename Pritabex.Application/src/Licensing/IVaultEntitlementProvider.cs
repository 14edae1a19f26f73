/*
 * Answers, for an open account session, whether the vault may hold unlimited items.
 */
using Pritabex.Application.Accounts;

namespace Pritabex.Application.Licensing;

public interface IVaultEntitlementProvider
{
    Task<bool> HasUnlimitedItemsAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default);
}
