using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Security;

namespace Pritabex.Application.Branding;

/// <summary>
/// Site icons for logins: from memory, then from the per-account cache encrypted with the vault
/// key, then from the website. An absent icon is cached too, for a shorter time.
/// </summary>
public sealed class SiteIconService
{
    private static readonly TimeSpan IconLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan MissingIconLifetime = TimeSpan.FromDays(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ISiteIconCacheStore _cacheStore;
    private readonly SiteIconFetcher _fetcher;
    private readonly VaultKeyProtector _keyProtector;
    private readonly ConcurrentDictionary<string, SiteIconImage?> _memoryCache = new(StringComparer.Ordinal);

    public SiteIconService(ISiteIconCacheStore cacheStore, SiteIconFetcher fetcher, VaultKeyProtector keyProtector)
    {
        _cacheStore = cacheStore;
        _fetcher = fetcher;
        _keyProtector = keyProtector;
    }

    public async Task<SiteIconImage?> GetIconAsync(
        LocalAccountSession session,
        Uri website,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(website);
        if (!website.IsAbsoluteUri || string.IsNullOrWhiteSpace(website.IdnHost))
        {
            return null;
        }

        // Icons are per site, not per page: every login on the same host and port shares one.
        var origin = $"{website.IdnHost.ToLowerInvariant()}:{website.Port}";
        var memoryKey = $"{session.AccountId:N}|{origin}";
        if (_memoryCache.TryGetValue(memoryKey, out var remembered))
        {
            return remembered;
        }

        var vaultKey = session.CopyVaultKey();
        try
        {
            // The cache key is keyed with the vault key, so the cache's names don't reveal the sites.
            var cacheKey = Convert.ToHexString(HMACSHA256.HashData(vaultKey, Encoding.UTF8.GetBytes("site-icon:" + origin)));
            var purpose = "site-icon:" + cacheKey;
            var payload = await _cacheStore.LoadAsync(session.AccountId, cacheKey, cancellationToken).ConfigureAwait(false);
            if (payload is not null && TryReadEntry(vaultKey, payload, session.AccountId, purpose) is { } cached
                && cached.ExpiresAt > DateTimeOffset.UtcNow)
            {
                _memoryCache[memoryKey] = cached.Image;
                return cached.Image;
            }

            SiteIconImage? image;
            try
            {
                image = await _fetcher.FetchAsync(website, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException
                                                  || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A network failure says nothing about the site's icon, so it is not cached.
                return null;
            }

            var entry = new SiteIconCacheEntry
            {
                ExpiresAt = DateTimeOffset.UtcNow + (image is null ? MissingIconLifetime : IconLifetime),
                Image = image
            };
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);
            try
            {
                var protectedEntry = _keyProtector.ProtectVaultPayload(vaultKey, plaintext, session.AccountId, purpose);
                await _cacheStore.SaveAsync(session.AccountId, cacheKey, protectedEntry, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
            _memoryCache[memoryKey] = image;
            return image;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Called at lock, so no decrypted icon outlives the session.
    /// </summary>
    public void ClearMemoryCache() => _memoryCache.Clear();

    /// <summary>
    /// An entry that doesn't decrypt or parse counts as absent and is fetched again.
    /// </summary>
    private SiteIconCacheEntry? TryReadEntry(byte[] vaultKey, ProtectedPayload payload, Guid accountId, string purpose)
    {
        try
        {
            var plaintext = _keyProtector.UnprotectVaultPayload(vaultKey, payload, accountId, purpose);
            try
            {
                var entry = JsonSerializer.Deserialize<SiteIconCacheEntry>(plaintext, JsonOptions);
                return entry?.Version == 1 ? entry : null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
