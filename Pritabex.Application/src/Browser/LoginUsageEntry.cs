/*
 * Records a vault item's use count and last use time.
 */
namespace Pritabex.Application.Browser;

public sealed record LoginUsageEntry(
    Guid ItemId,
    long UseCount,
    DateTimeOffset LastUsedAt);
