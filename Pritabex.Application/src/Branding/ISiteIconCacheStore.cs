/*
 * Cache contract for site icons, keyed by account id and a string cache key, where a null load
 * means no entry; unlike the vault stores, it takes no vault key.
 */
using Pritabex.Security;

namespace Pritabex.Application.Branding;

public interface ISiteIconCacheStore
{
    Task<ProtectedPayload?> LoadAsync(Guid accountId, string cacheKey, CancellationToken cancellationToken = default);
    Task SaveAsync(Guid accountId, string cacheKey, ProtectedPayload payload, CancellationToken cancellationToken = default);
}
