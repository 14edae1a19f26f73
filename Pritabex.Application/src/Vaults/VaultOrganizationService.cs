/*
 * Ensures the default bucket categories exist and assigns a bucket to top-level category trees
 * that lack one. EnsureAsync first saves any missing default buckets. For each root it then picks
 * the bucket that most of the tree's items map to, and saves the tree's unbucketed categories
 * parents first. It finally reloads the full list from the category service. The two static
 * helpers walk ParentId links and stop on cycles.
 */
using Pritabex.Application.Accounts;
using Pritabex.Domain;

namespace Pritabex.Application.Vaults;

public sealed class VaultOrganizationService
{
    private readonly VaultCategoryService _categoryService;

    public VaultOrganizationService(VaultCategoryService categoryService)
    {
        _categoryService = categoryService;
    }

    public async Task<IReadOnlyList<VaultCategory>> EnsureAsync(
        LocalAccountSession session,
        IReadOnlyList<VaultItem> items,
        IReadOnlyList<VaultCategory> loaded,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(loaded);
        var records = loaded.ToList();
        foreach (var definition in DefaultVaultBuckets.Create())
        {
            // A default counts as present if either its Id or its SystemKey matches, so it is not
            // saved a second time under the other identity.
            if (!records.Any(candidate => candidate.Id == definition.Id || string.Equals(candidate.SystemKey, definition.SystemKey, StringComparison.Ordinal)))
            {
                records.Add(await _categoryService.SaveAsync(session, definition, cancellationToken).ConfigureAwait(false));
            }
        }

        var categories = records.Where(category => !category.IsBucket).ToList();
        // A root is an unbucketed category with no parent, or whose parent is not a non-bucket
        // category in this list, so orphans are treated as roots.
        var roots = categories
            .Where(category => !category.BucketId.HasValue && (!category.ParentId.HasValue || categories.All(parent => parent.Id != category.ParentId)))
            .ToList();

        foreach (var root in roots)
        {
            var treeIds = DescendantCategoryIds(root.Id, categories);
            var targetBucketId = items
                .Where(item => item.CategoryId is { } categoryId && treeIds.Contains(categoryId))
                .GroupBy(item => DefaultVaultBuckets.ForType(item.Type))
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key)
                .Select(group => (Guid?)group.Key)
                .FirstOrDefault();
            var bucketId = targetBucketId ?? DefaultVaultBuckets.CustomId;

            // Only categories still lacking a bucket are saved, ordered by depth so a parent is
            // saved before its children.
            foreach (var category in categories.Where(category => treeIds.Contains(category.Id) && !category.BucketId.HasValue)
                         .OrderBy(category => CategoryDepth(category, categories)))
            {
                var saved = await _categoryService.SaveAsync(session, category with { BucketId = bucketId }, cancellationToken).ConfigureAwait(false);
                // Keeps the working list in step with the saved record, so later roots see the
                // assigned BucketId.
                var index = categories.FindIndex(candidate => candidate.Id == saved.Id);
                if (index >= 0) categories[index] = saved;
            }
        }

        // Returns freshly loaded categories rather than the local copies.
        return await _categoryService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Breadth-first walk down ParentId links; the result always includes rootId, and the Add check
    /// keeps a cycle from looping forever.
    /// </summary>
    public static HashSet<Guid> DescendantCategoryIds(Guid rootId, IReadOnlyList<VaultCategory> categories)
    {
        var ids = new HashSet<Guid> { rootId };
        var queue = new Queue<Guid>();
        queue.Enqueue(rootId);
        while (queue.TryDequeue(out var parentId))
        {
            foreach (var child in categories.Where(category => category.ParentId == parentId))
            {
                if (ids.Add(child.Id)) queue.Enqueue(child.Id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Counts ancestor hops, so C under B under root A gives 2. A parent missing from the list
    /// still counts as one hop, and a revisited id ends the walk.
    /// </summary>
    private static int CategoryDepth(VaultCategory category, IReadOnlyList<VaultCategory> categories)
    {
        var depth = 0;
        var parentId = category.ParentId;
        var seen = new HashSet<Guid>();
        while (parentId is { } currentId && seen.Add(currentId))
        {
            depth++;
            var parent = categories.FirstOrDefault(candidate => candidate.Id == currentId);
            parentId = parent?.ParentId;
        }
        return depth;
    }
}
