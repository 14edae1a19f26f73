/*
 * Builds the filtered lists that the main page binds to. ApplyFilter narrows either the active or
 * the deleted items by section, selected bucket category and search text, then by the type,
 * security and sort choices. It fills VisibleItems, fills ServerGroups when a server bucket is
 * selected, and sets the count, empty-state and visibility properties. ApplyCategoryFilter does
 * the same for the category grid. Both rebuild their collections in full from the private lists,
 * so any change to items, categories, findings or selections must be followed by a call to them;
 * the generated property-changed hooks at the end do this for the search text and the selector
 * properties.
 */
using Pritabex.App.Localization;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Microsoft.UI.Xaml;
using System.Linq;

namespace Pritabex.App.ViewModels;

public partial class MainPageViewModel
{
    /// <summary>
    /// Counts active items filed in the category or in any category below it, using the subtree
    /// from GetCategoryTreeIds; items with no category never count. Example: if category A has
    /// child B, one item sits in A and two sit in B, then A reports 3 and B reports 2.
    /// </summary>
    public int GetCategoryItemCount(Guid categoryId)
    {
        var categoryIds = GetCategoryTreeIds(categoryId);
        return _allItems.Count(item => item.CategoryId is { } itemCategoryId && categoryIds.Contains(itemCategoryId));
    }

    /// <summary>
    /// Compares resolved bucket ids, so an item with no explicit bucket still counts toward the
    /// bucket its category or item type points to. Each call scans every active item once.
    /// </summary>
    public int GetBucketItemCount(Guid bucketId) => _allItems.Count(item => ResolveBucketId(item) == bucketId);

    /// <summary>
    /// Resolution order is the item's own BucketId, then the BucketId of its category if that
    /// category is found in _allCategories, then the default bucket for the item type. A category
    /// that has no BucketId also falls through to the type default.
    /// </summary>
    public Guid ResolveBucketId(VaultItem item) => item.BucketId
        ?? _allCategories.FirstOrDefault(category => item.CategoryId == category.Id)?.BucketId
        ?? DefaultVaultBuckets.ForType(item.Type);

    /// <summary>
    /// Searches only the active items, so the id of an item that is only in the trash returns null.
    /// </summary>
    public VaultItem? FindActiveItem(Guid itemId) => _allItems.FirstOrDefault(item => item.Id == itemId);

    /// <summary>
    /// Rebuilds VisibleCategories from the non-bucket categories whose name contains the trimmed
    /// search text, ignoring case; an empty search keeps them all. Each row is labelled with its
    /// parent's name, or its bucket's display name when no known parent exists, or else a fixed
    /// no-bucket label.
    /// </summary>
    private void ApplyCategoryFilter()
    {
        var query = SearchText.Trim();
        // ToDictionary throws on a repeated key, so _allCategories and _buckets must hold each Id
        // only once.
        var parentNames = _allCategories.ToDictionary(category => category.Id, category => category.Name);
        var bucketNames = _buckets.ToDictionary(bucket => bucket.Id, DisplayBucketName);
        var rows = _allCategories
            .Where(category => string.IsNullOrEmpty(query) || category.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(category =>
            {
                // A ParentId that points to an unknown category falls through to the bucket name
                // instead of leaving the location blank.
                var location = category.ParentId is { } parentId && parentNames.TryGetValue(parentId, out var parentName)
                    ? parentName
                    : category.BucketId is { } bucketId && bucketNames.TryGetValue(bucketId, out var bucketName)
                        ? bucketName
                        : LanguageManager.Text("Bez buketa");
                // The count covers the whole subtree, so each row costs one tree walk plus one
                // pass over all items.
                return CategoryPreviewItem.FromCategory(category, location, GetCategoryItemCount(category.Id));
            })
            .ToList();
        // The collection is cleared and refilled, not replaced, because the view stays bound to
        // this same ObservableCollection instance.
        VisibleCategories.Clear();
        foreach (var row in rows)
        {
            VisibleCategories.Add(row);
        }

        // Exactly one of the empty message and the grid is visible.
        CategoryEmptyVisibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CategoryGridVisibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The deleted list is the source only in the trash section. Locked items are searched by title
    /// and type only, through SearchableTextForAccess. The remaining filtering and sorting is done
    /// by VaultItemListQuery.Apply, using the finding id sets and usage counts built here.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        var source = _selectedSection == "trash" ? _deletedItems : _allItems;
        // The subtree set is computed once here, not once per item. It is null when no specific
        // category is chosen, which MatchesSelectedCategory treats either as a pass or as the
        // uncategorized case.
        var selectedCategoryIds = SelectedBucketCategory?.CategoryId is { } selectedCategoryId
            ? GetCategoryTreeIds(selectedCategoryId)
            : null;
        var matching = source
            .Where(MatchesSelectedSection)
            .Where(item => MatchesSelectedCategory(item, selectedCategoryIds))
            .Where(item => string.IsNullOrEmpty(query) || SearchableTextForAccess(item).Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // These id sets come from the preview collections. The compromised set stays empty until a
        // scan result arrives and is emptied again whenever SetItems resets the scan.
        var weakIds = WeakPasswordFindings.Select(finding => finding.ItemId).ToHashSet();
        var reusedIds = ReusedPasswordFindings.Select(finding => finding.ItemId).ToHashSet();
        var compromisedIds = CompromisedPasswordFindings.Select(finding => finding.ItemId).ToHashSet();
        // An item with several usage entries is ranked by its highest UseCount, not by the sum.
        // Example: entries with counts 3 and 7 for one item give 7.
        var usageByItem = _loginUsage
            .GroupBy(entry => entry.ItemId)
            .ToDictionary(group => group.Key, group => group.Max(entry => entry.UseCount));

        // If a selector is null, the defaults are no type filter, all security states and newest
        // update first. Category paths are built only for server buckets, whose rows show them.
        var filtered = VaultItemListQuery.Apply(
                matching,
                SelectedTypeFilter?.ItemType,
                SelectedSecurityFilter?.Filter ?? VaultSecurityFilter.All,
                SelectedSort?.SortMode ?? VaultItemSortMode.UpdatedNewest,
                weakIds,
                reusedIds,
                compromisedIds,
                usageByItem)
            .Select(item => VaultPreviewItem.FromItem(
                item,
                IsServerBucketSelected ? GetCategoryPath(item.CategoryId) : null,
                _siteIcons.GetValueOrDefault(item.Id),
                IsItemLocked(item))).ToList();
        VisibleItems.Clear();
        foreach (var item in filtered)
        {
            VisibleItems.Add(item);
        }

        // Cleared in every section, so groups from an earlier server view do not remain.
        ServerGroups.Clear();
        if (IsServerBucketSelected)
        {
            // Groups rows by full category path, putting items without a path under a fixed label.
            // That group sorts last and the others sort alphabetically ignoring case. GroupBy
            // keeps the order produced by VaultItemListQuery inside each group.
            foreach (var group in filtered
                .GroupBy(item => GetCategoryPath(item.Item.CategoryId) ?? LanguageManager.Text("Bez kategorije"))
                .OrderBy(group => group.Key == LanguageManager.Text("Bez kategorije") ? 1 : 0)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                var items = group.ToList();
                ServerGroups.Add(new ServerCategoryGroup(
                    group.Key,
                    items.Count == 1 ? LanguageManager.Text("1 server") : LanguageManager.Format("{0} servera", items.Count),
                    items));
            }
        }
        // The singular text is used only for exactly one item; zero uses the plural format.
        ItemsCountLabel = filtered.Count == 1
            ? LanguageManager.Text("1 stavka")
            : LanguageManager.Format("{0} stavki", filtered.Count);
        // Without a search, the empty-state text depends on the section, and a passkey bucket gets
        // its own wording. With a search, a single no-results text is used.
        EmptyStateTitle = string.IsNullOrEmpty(query)
            ? _selectedSection switch
            {
                "favorites" => LanguageManager.Text("Nema omiljenih stavki"),
                "tags" => LanguageManager.Text("Nema označenih stavki"),
                "trash" => LanguageManager.Text("Kanta je prazna"),
                _ when SelectedBucket?.DefaultItemType == VaultItemType.Passkey => LanguageManager.Text("Nema spremljenih passkeys"),
                _ => LanguageManager.Text("Nema spremljenih stavki")
            }
            : LanguageManager.Text("Nema rezultata");
        EmptyStateDescription = string.IsNullOrEmpty(query)
            ? _selectedSection switch
            {
                "favorites" => LanguageManager.Text("Otvorite stavku i uključite opciju „Omiljena stavka“."),
                "tags" => LanguageManager.Text("Dodajte jednu ili više oznaka prilikom uređivanja stavke."),
                "trash" => LanguageManager.Text("Obrisane stavke će se ovdje čuvati dok ih ne vratite ili trajno uklonite."),
                _ when SelectedBucket?.DefaultItemType == VaultItemType.Passkey => LanguageManager.Text("Passkey će se pojaviti ovdje nakon što ga web stranica kreira kroz PRITABEX Windows provider."),
                _ => LanguageManager.Text("Kliknite „Nova stavka“ da dodate prvi zapis u ovu sekciju.")
            }
            : LanguageManager.Text("Pokušajte s drugim nazivom, korisničkim imenom ili oznakom.");
        EmptyStateVisibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A compact list takes precedence over both the card grid and the server groups, and a
        // server bucket replaces the card grid with grouped cards. At most one of the three is
        // visible, and none is visible when nothing matched.
        var compactList = SelectedViewMode?.ViewMode == VaultViewMode.CompactList;
        ItemsGridVisibility = filtered.Count > 0 && !compactList && !IsServerBucketSelected ? Visibility.Visible : Visibility.Collapsed;
        ItemsListVisibility = filtered.Count > 0 && compactList ? Visibility.Visible : Visibility.Collapsed;
        ServerGroupsVisibility = filtered.Count > 0 && !compactList && IsServerBucketSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The tags section keeps items with at least one tag, narrowed to the selected tag (ignoring
    /// case) when one is set. A bucket section compares resolved bucket ids. Every other section,
    /// including home and all, keeps the whole source list.
    /// </summary>
    private bool MatchesSelectedSection(VaultItem item) => _selectedSection switch
    {
        "favorites" => item.IsFavorite,
        "tags" => item.Tags.Count > 0 && (_selectedTag is null || item.Tags.Contains(_selectedTag, StringComparer.OrdinalIgnoreCase)),
        "trash" => item.IsDeleted,
        _ when TryGetSelectedBucketId() is { } bucketId => ResolveBucketId(item) == bucketId,
        _ => true
    };

    /// <summary>
    /// A blank or whitespace tag clears the tag filter, so the tags section shows every tagged
    /// item.
    /// </summary>
    public void SelectTag(string? tag)
    {
        _selectedTag = string.IsNullOrWhiteSpace(tag) ? null : tag;
        ApplyFilter();
    }

    /// <summary>
    /// Setting the property runs OnSelectedBucketCategoryChanged when the value changes, which
    /// reapplies the filter. An id that matches no choice sets the selection to null, which
    /// MatchesSelectedCategory treats as no category filter.
    /// </summary>
    public void SelectBucketCategory(Guid categoryId)
    {
        SelectedBucketCategory = BucketCategoryChoices.FirstOrDefault(choice => choice.CategoryId == categoryId);
    }

    /// <summary>
    /// Replaces the device rows, sorted by name ignoring case, and updates the count and the
    /// empty/list visibility pair together.
    /// </summary>
    public void SetPairedDevices(IEnumerable<Pritabex.Application.Sync.PairedDevice> devices)
    {
        var rows = devices
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .Select(PairedDevicePreview.FromDevice)
            .ToList();
        PairedDevices.Clear();
        foreach (var row in rows)
        {
            PairedDevices.Add(row);
        }

        PairedDeviceCount = rows.Count;
        DeviceEmptyVisibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeviceListVisibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Drops a selected tag that no active item still carries, so the tags section cannot end up
    /// filtering on a tag that no longer exists. Then it rebuilds the choices: an entry with a null
    /// tag comes first, followed by one entry per tag, grouped ignoring case and counted by
    /// occurrences. Example: "Work" on one item and "work" on another produce one entry keyed
    /// "Work" with count 2.
    /// </summary>
    private void UpdateAvailableTags()
    {
        if (_selectedTag is not null && !_allItems.Any(item => item.Tags.Contains(_selectedTag, StringComparer.OrdinalIgnoreCase)))
        {
            _selectedTag = null;
        }

        AvailableTags.Clear();
        AvailableTags.Add(new TagFilterChoice(null, LanguageManager.Text("Sve oznake")));
        foreach (var tag in _allItems
                     .SelectMany(item => item.Tags)
                     .GroupBy(tag => tag, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            AvailableTags.Add(new TagFilterChoice(tag.Key, $"{tag.Key} ({tag.Count()})"));
        }
    }

    /// <summary>
    /// Sets the main button text for the section. The button is hidden in sections without a create
    /// action, in an empty trash and in passkey buckets.
    /// </summary>
    private void UpdateSectionActions()
    {
        NewItemButtonText = _selectedSection switch
        {
            "buckets" => LanguageManager.Text("Novi buket"),
            "categories" => LanguageManager.Text("Nova kategorija"),
            "trash" => LanguageManager.Text("Isprazni kantu"),
            _ => LanguageManager.Text("Nova stavka")
        };
        NewItemVisibility = _selectedSection is "security" or "generator" or "devices"
            || _selectedSection == "trash" && _deletedItems.Count == 0
            || SelectedBucket?.DefaultItemType == VaultItemType.Passkey
                ? Visibility.Collapsed
                : Visibility.Visible;
        WinScpImportVisibility = IsServerBucketSelected ? Visibility.Visible : Visibility.Collapsed;
        // Without an unlimited license, item creation stops at 10 active items. Bucket, category
        // and trash actions stay enabled past that limit, while import follows the item limit.
        var canCreateMore = _selectedSection is "buckets" or "categories" or "trash"
            || _hasUnlimitedItems || _allItems.Count < 10;
        NewItemIsEnabled = canCreateMore;
        WinScpImportIsEnabled = _hasUnlimitedItems || _allItems.Count < 10;
    }

    /// <summary>
    /// The search text drives both the item list and the category grid, so both are rebuilt.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
        ApplyCategoryFilter();
    }

    /// <summary>
    /// Each selector change reapplies the item filter with the new choice.
    /// </summary>
    partial void OnSelectedBucketCategoryChanged(CategoryFilterChoice? value) => ApplyFilter();
    partial void OnSelectedViewModeChanged(VaultViewModeChoice? value) => ApplyFilter();
    partial void OnSelectedSortChanged(VaultSortChoice? value) => ApplyFilter();
    partial void OnSelectedTypeFilterChanged(VaultTypeFilterChoice? value) => ApplyFilter();
    partial void OnSelectedSecurityFilterChanged(VaultSecurityFilterChoice? value) => ApplyFilter();
    partial void OnIsBusyChanged(bool value) => BusyVisibility = value ? Visibility.Visible : Visibility.Collapsed;
}
