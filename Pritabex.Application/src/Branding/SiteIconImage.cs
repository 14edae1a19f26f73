/*
 * Pairs a site icon's bytes with its media type, and caches an optional icon with an expiry time.
 */
namespace Pritabex.Application.Branding;

public sealed record SiteIconImage(byte[] Bytes, string MediaType);

internal sealed record SiteIconCacheEntry
{
    public int Version { get; init; } = 1;
    public required DateTimeOffset ExpiresAt { get; init; }
    public SiteIconImage? Image { get; init; }
}
