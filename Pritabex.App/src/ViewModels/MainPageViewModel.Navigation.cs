/*
 * Switches the page between sections and keeps the bucket-related state in step. A section is a
 * string key, and bucket sections use "bucket:" followed by the bucket's Guid, which
 * TryGetSelectedBucketId parses back and on which SelectedBucket depends. SelectSection sets
 * titles and visibilities, then rebuilds the bucket category choices, updates the actions and
 * reapplies both filters. That order matters because ApplyFilter reads the choices that were just
 * rebuilt. The category helpers here provide the subtree and uncategorized logic that ApplyFilter
 * relies on.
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
    /// Null or whitespace falls back to home. Any key not listed, including home and bucket keys,
    /// takes the last arm: the bucket's display name if the key names a loaded bucket, otherwise
    /// the home title.
    /// </summary>
    public void SelectSection(string section)
    {
        _selectedSection = string.IsNullOrWhiteSpace(section) ? "home" : section;
        var (title, description) = _selectedSection switch
        {
            "all" => (LanguageManager.Text("Sve stavke"), LanguageManager.Text("Pretražite i organizujte cijeli lokalni trezor.")),
            "favorites" => (LanguageManager.Text("Omiljene stavke"), LanguageManager.Text("Brz pristup stavkama koje ste označili kao omiljene.")),
            "tags" => (LanguageManager.Text("Oznake"), LanguageManager.Text("Stavke organizovane oznakama; pretražite naziv oznake ili sadržaj stavke.")),
            "trash" => (LanguageManager.Text("Kanta"), LanguageManager.Text("Vratite greškom obrisanu stavku ili je trajno uklonite iz šifrirane baze.")),
            "buckets" => (LanguageManager.Text("Buketi"), LanguageManager.Text("Odredite koji se buketi prikazuju u bočnom meniju ili dodajte vlastiti buket.")),
            "categories" => (LanguageManager.Text("Kategorije"), LanguageManager.Text("Kreirajte mape i podmape za preglednu organizaciju stavki.")),
            "security" => (LanguageManager.Text("Security Center"), LanguageManager.Text("Lokalna analiza i privatna provjera kompromitovanih lozinki na zahtjev.")),
            "devices" => (LanguageManager.Text("Upareni uređaji"), LanguageManager.Text("Sigurno QR uparivanje i end-to-end šifrirana sinhronizacija samo preko lokalne mreže.")),
            "generator" => (LanguageManager.Text("Generator lozinki"), LanguageManager.Text("Kriptografski sigurne lozinke generisane isključivo na uređaju.")),
            _ => SelectedBucket is { } bucket
                ? (DisplayBucketName(bucket), LanguageManager.Text("Stavke i kategorije unutar odabranog buketa."))
                : (LanguageManager.Text("Pregled trezora"), LanguageManager.Text("Najvažnije informacije i nedavno izmijenjene stavke."))
        };

        SectionTitle = title;
        SectionDescription = description;
        DashboardVisibility = _selectedSection == "home" ? Visibility.Visible : Visibility.Collapsed;
        GeneratorVisibility = _selectedSection == "generator" ? Visibility.Visible : Visibility.Collapsed;
        SecurityVisibility = _selectedSection == "security" ? Visibility.Visible : Visibility.Collapsed;
        DevicesVisibility = _selectedSection == "devices" ? Visibility.Visible : Visibility.Collapsed;
        CategoriesVisibility = _selectedSection == "categories" ? Visibility.Visible : Visibility.Collapsed;
        BucketsVisibility = _selectedSection == "buckets" ? Visibility.Visible : Visibility.Collapsed;
        TagFilterVisibility = _selectedSection == "tags" ? Visibility.Visible : Visibility.Collapsed;
        BucketCategoryFilterVisibility = TryGetSelectedBucketId().HasValue ? Visibility.Visible : Visibility.Collapsed;
        // The items area shows for the list sections and for any well-formed bucket key, even if
        // that bucket is not loaded.
        ItemsVisibility = _selectedSection is "all" or "favorites" or "tags" or "trash" || TryGetSelectedBucketId().HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Resetting drops the previous bucket's category selection so that it cannot filter the
        // newly selected bucket.
        UpdateBucketCategoryChoices(resetSelection: true);
        UpdateSectionActions();
        ApplyFilter();
        ApplyCategoryFilter();
    }

    /// <summary>
    /// Checks the prefix ordinally, then requires the rest of the key to parse as a Guid. A
    /// malformed key yields null, so the section behaves like a non-bucket section.
    /// </summary>
    private Guid? TryGetSelectedBucketId() =>
        _selectedSection.StartsWith("bucket:", StringComparison.Ordinal)
        && Guid.TryParse(_selectedSection["bucket:".Length..], out var bucketId)
            ? bucketId
            : null;

    /// <summary>
    /// Each card gets the resolved item count and the number of categories whose BucketId is that
    /// bucket directly; nested categories with no BucketId of their own are not counted.
    /// </summary>
    private void UpdateBuckets()
    {
        VisibleBuckets.Clear();
        foreach (var bucket in _buckets)
        {
            VisibleBuckets.Add(BucketPreviewItem.FromBucket(
                bucket,
                DisplayBucketName(bucket),
                GetBucketItemCount(bucket.Id),
                _allCategories.Count(category => category.BucketId == bucket.Id)));
        }
    }

    /// <summary>
    /// Unless resetSelection is set, keeps the current choice across rebuilds: the uncategorized
    /// entry is chosen again as such, a category is found again by id, and a category that has
    /// disappeared falls back to the entry at index 0.
    /// </summary>
    private void UpdateBucketCategoryChoices(bool resetSelection = false)
    {
        // Read before the collection is cleared and before SelectedBucketCategory is reassigned
        // below.
        var selectedCategoryId = resetSelection ? null : SelectedBucketCategory?.CategoryId;
        var selectedWasUncategorized = !resetSelection && SelectedBucketCategory?.IsUncategorized == true;
        BucketCategoryChoices.Clear();
        // Outside a bucket section there are no choices, and the selection becomes null.
        if (TryGetSelectedBucketId() is not { } bucketId)
        {
            SelectedBucketCategory = null;
            return;
        }

        BucketCategoryChoices.Add(new CategoryFilterChoice(null, LanguageManager.Text("Sve kategorije")));
        // Lists only the categories whose BucketId is this bucket, ordered by full path so that
        // children sort under their parents.
        foreach (var category in _allCategories
                     .Where(category => category.BucketId == bucketId)
                     .OrderBy(category => GetCategoryPath(category.Id), StringComparer.OrdinalIgnoreCase))
        {
            // The count covers the subtree, so a parent's number includes the items in its
            // children.
            BucketCategoryChoices.Add(new CategoryFilterChoice(category.Id, $"{GetCategoryPath(category.Id) ?? category.Name} ({GetCategoryItemCount(category.Id):N0})"));
        }

        // Counts items that resolve to this bucket and have no category at all.
        var uncategorizedCount = _allItems.Count(item => ResolveBucketId(item) == bucketId && item.CategoryId is null);
        // This entry and the first entry both have a null CategoryId; only the third constructor
        // argument marks this one as uncategorized.
        BucketCategoryChoices.Add(new CategoryFilterChoice(null, $"{LanguageManager.Text("Bez kategorije")} ({uncategorizedCount:N0})", true));
        SelectedBucketCategory = selectedWasUncategorized
            ? BucketCategoryChoices.First(choice => choice.IsUncategorized)
            : selectedCategoryId is { } id
                ? BucketCategoryChoices.FirstOrDefault(choice => choice.CategoryId == id) ?? BucketCategoryChoices[0]
                : BucketCategoryChoices[0];
    }

    /// <summary>
    /// Passes every item when no bucket is selected or no choice is set. The uncategorized choice
    /// keeps only items without a category, a specific category keeps items inside its precomputed
    /// subtree, and the all-categories entry passes everything.
    /// </summary>
    private bool MatchesSelectedCategory(VaultItem item, IReadOnlySet<Guid>? selectedCategoryIds)
    {
        if (TryGetSelectedBucketId() is null || SelectedBucketCategory is null)
        {
            return true;
        }

        if (SelectedBucketCategory.IsUncategorized)
        {
            return item.CategoryId is null;
        }

        return SelectedBucketCategory.CategoryId is not null
            ? item.CategoryId is { } itemCategoryId && selectedCategoryIds?.Contains(itemCategoryId) == true
            : true;
    }

    /// <summary>
    /// Breadth-first walk from categoryId that collects the category and every descendant through
    /// ParentId links. Example: A with children B and C, and D under B, gives {A, B, C, D}. The
    /// start id is included even if no such category exists.
    /// </summary>
    private HashSet<Guid> GetCategoryTreeIds(Guid categoryId)
    {
        var result = new HashSet<Guid> { categoryId };
        var pending = new Queue<Guid>();
        pending.Enqueue(categoryId);
        while (pending.TryDequeue(out var parentId))
        {
            // result.Add both records and tests the id, so a category that was already collected
            // is not queued again and a ParentId cycle cannot loop forever.
            foreach (var child in _allCategories.Where(category => category.ParentId == parentId && result.Add(category.Id)))
            {
                pending.Enqueue(child.Id);
            }
        }

        return result;
    }
}
