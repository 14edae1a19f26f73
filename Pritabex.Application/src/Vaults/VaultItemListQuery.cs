/*
 * Filters vault items by type and security category, then sorts them by the chosen mode and
 * returns a materialized array. The weak, reused and compromised id sets and the usage counts are
 * supplied by the caller.
 */
using Pritabex.Domain;

namespace Pritabex.Application.Vaults;

public static class VaultItemListQuery
{
    public static IReadOnlyList<VaultItem> Apply(
        IEnumerable<VaultItem> source,
        VaultItemType? itemType,
        VaultSecurityFilter securityFilter,
        VaultItemSortMode sortMode,
        IReadOnlySet<Guid> weakItemIds,
        IReadOnlySet<Guid> reusedItemIds,
        IReadOnlySet<Guid> compromisedItemIds,
        IReadOnlyDictionary<Guid, long> usageCounts)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(weakItemIds);
        ArgumentNullException.ThrowIfNull(reusedItemIds);
        ArgumentNullException.ThrowIfNull(compromisedItemIds);
        ArgumentNullException.ThrowIfNull(usageCounts);

        // A null itemType keeps every type.
        IEnumerable<VaultItem> filtered = source.Where(item => itemType is null || item.Type == itemType);
        // LocallyHealthy excludes weak and reused items but keeps compromised ones. Any other
        // filter value, including unknown enum values, keeps everything.
        filtered = securityFilter switch
        {
            VaultSecurityFilter.Weak => filtered.Where(item => weakItemIds.Contains(item.Id)),
            VaultSecurityFilter.Reused => filtered.Where(item => reusedItemIds.Contains(item.Id)),
            VaultSecurityFilter.Compromised => filtered.Where(item => compromisedItemIds.Contains(item.Id)),
            VaultSecurityFilter.LocallyHealthy => filtered.Where(item => !weakItemIds.Contains(item.Id) && !reusedItemIds.Contains(item.Id)),
            _ => filtered,
        };

        // Unknown sort modes fall back to the default: newest UpdatedAt first, then title. For
        // MostUsed, items with no usage entry count as 0. FavoritesFirst sorts descending, so true
        // comes before false. ToArray runs the deferred query once, reading the sets and counts as
        // they are at this moment.
        return (sortMode switch
        {
            VaultItemSortMode.TitleAscending => filtered.OrderBy(item => item.Title, StringComparer.OrdinalIgnoreCase).ThenByDescending(item => item.UpdatedAt),
            VaultItemSortMode.TypeAscending => filtered.OrderBy(item => item.Type).ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
            VaultItemSortMode.FavoritesFirst => filtered.OrderByDescending(item => item.IsFavorite).ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
            VaultItemSortMode.MostUsed => filtered.OrderByDescending(item => usageCounts.GetValueOrDefault(item.Id))
                .ThenByDescending(item => item.UpdatedAt)
                .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderByDescending(item => item.UpdatedAt).ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase),
        }).ToArray();
    }
}
