using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pritabex.Application.Branding;
using Pritabex.Security;
using Pritabex.Storage.Accounts;

namespace Pritabex.Storage.Branding;

/// <summary>
/// Keeps the payloads SiteIconService has already encrypted, one file per account and cache key.
/// The file name is a hash of the key, so a host name never shows on disk.
/// </summary>
public sealed class EncryptedSiteIconCacheStore : ISiteIconCacheStore
{
    private readonly string _cacheDirectory;

    public EncryptedSiteIconCacheStore(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _cacheDirectory = Path.Combine(Path.GetFullPath(dataDirectory), "site-icons");
    }

    public async Task<ProtectedPayload?> LoadAsync(Guid accountId, string cacheKey, CancellationToken cancellationToken = default)
    {
        var path = GetPath(accountId, cacheKey);
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            return await JsonSerializer.DeserializeAsync<ProtectedPayload>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A damaged file counts as absent, so the icon is fetched again and the file rewritten.
            return null;
        }
    }

    public Task SaveAsync(Guid accountId, string cacheKey, ProtectedPayload payload, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var path = GetPath(accountId, cacheKey);
        return Task.Run(
            () => LocalAccountStore.WriteFileAtomically(path, stream => JsonSerializer.Serialize(stream, payload)),
            cancellationToken);
    }

    private string GetPath(Guid accountId, string cacheKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(cacheKey);
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey)));
        return Path.Combine(_cacheDirectory, accountId.ToString("N"), name + ".json");
    }
}
