/*
 * Holds the main page's state: private lists of active items, deleted items, categories, buckets,
 * site icons, login usage and licensed ids, plus the observable properties and collections the
 * page binds to. The public Set methods are the entry points. Each replaces one private list or
 * map and then calls the update and filter methods in the other partial files, so derived
 * collections and labels match the new data. Buckets and ordinary categories arrive together in
 * SetCategories and are split there by IsBucket. Status messages reach the page only through the
 * StatusReported and StatusCleared events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pritabex.App.Localization;
using Pritabex.Application.Security;
using Pritabex.Application.Vaults;
using Pritabex.Domain;
using Pritabex.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace Pritabex.App.ViewModels;

public partial class MainPageViewModel : ObservableObject
{
    /// <summary>
    /// Shared by both generate methods; the constructor uses it once so the generator view has a
    /// password at start.
    /// </summary>
    private readonly IPasswordGenerator _passwordGenerator = new CryptographicPasswordGenerator();
    /// <summary>
    /// Active items, kept sorted by UpdatedAt with the newest first; the recent items and the
    /// last-updated label depend on that order.
    /// </summary>
    private readonly List<VaultItem> _allItems = [];
    /// <summary>
    /// Items shown in the trash section, ordered by most recent deletion first.
    /// </summary>
    private readonly List<VaultItem> _deletedItems = [];
    /// <summary>
    /// Ordinary categories only; buckets are kept in _buckets.
    /// </summary>
    private readonly List<VaultCategory> _allCategories = [];
    private readonly List<VaultCategory> _buckets = [];
    /// <summary>
    /// Icons by item id. SetSiteIcons only adds or replaces entries, so an icon stays until it is
    /// replaced.
    /// </summary>
    private readonly Dictionary<Guid, ImageSource> _siteIcons = [];
    private readonly List<Pritabex.Application.Browser.LoginUsageEntry> _loginUsage = [];
    /// <summary>
    /// Ids usable under a limited license; ignored while _hasUnlimitedItems is true.
    /// </summary>
    private readonly HashSet<Guid> _accessibleItemIds = [];
    /// <summary>
    /// Starts unlimited, so no item is locked until SetLicenseAccess says otherwise.
    /// </summary>
    private bool _hasUnlimitedItems = true;
    /// <summary>
    /// Section key that the navigation and filtering code switches on; bucket sections use the
    /// "bucket:" prefix form.
    /// </summary>
    private string _selectedSection = "home";
    /// <summary>
    /// Null means no tag filter inside the tags section.
    /// </summary>
    private string? _selectedTag;

    /// <summary>
    /// Initial values match the home section and an empty vault, before any Set call.
    /// </summary>
    [ObservableProperty] public partial string SectionTitle { get; set; } = LanguageManager.Text("Pregled trezora");
    [ObservableProperty] public partial string SectionDescription { get; set; } = LanguageManager.Text("Najvažnije informacije i nedavno izmijenjene stavke.");
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty] public partial string GeneratedPassword { get; set; } = string.Empty;
    [ObservableProperty] public partial int TotalItems { get; set; }
    [ObservableProperty] public partial int FavoriteItemsCount { get; set; }
    [ObservableProperty] public partial int CategoryCount { get; set; }
    [ObservableProperty] public partial int PairedDeviceCount { get; set; }
    [ObservableProperty] public partial int WeakPasswordCount { get; set; }
    [ObservableProperty] public partial int ReusedPasswordCount { get; set; }
    [ObservableProperty] public partial int CompromisedPasswordCount { get; set; }
    /// <summary>
    /// Starts at the full score, while the display shows a dash until an analysis with checked
    /// fields replaces both.
    /// </summary>
    [ObservableProperty] public partial int SecurityScore { get; set; } = 100;
    [ObservableProperty] public partial string SecurityScoreDisplay { get; set; } = "—";
    [ObservableProperty] public partial string SecurityStatusLabel { get; set; } = LanguageManager.Text("Odlično");
    [ObservableProperty] public partial string SecurityPasswordFieldsLabel { get; set; } = LanguageManager.Format("{0} analiziranih password polja", 0);
    [ObservableProperty] public partial string CompromisedPasswordStatusLabel { get; set; } = LanguageManager.Text("Nije provjereno");
    [ObservableProperty] public partial string LastUpdatedLabel { get; set; } = LanguageManager.Text("Nema nedavnih izmjena");
    [ObservableProperty] public partial string ItemsCountLabel { get; set; } = LanguageManager.Format("{0} stavki", 0);
    [ObservableProperty] public partial string EmptyStateTitle { get; set; } = LanguageManager.Text("Trezor je prazan");
    [ObservableProperty] public partial string EmptyStateDescription { get; set; } = LanguageManager.Text("Dodajte prvu stavku da biste započeli.");
    [ObservableProperty] public partial Visibility DashboardVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility ItemsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility GeneratorVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility SecurityVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility DevicesVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility DeviceEmptyVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility DeviceListVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility CategoriesVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility BucketsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility TagFilterVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility BucketCategoryFilterVisibility { get; set; } = Visibility.Collapsed;
    /// <summary>
    /// Null outside bucket sections; a change reapplies the item filter through its generated hook.
    /// </summary>
    [ObservableProperty] public partial CategoryFilterChoice? SelectedBucketCategory { get; set; }
    [ObservableProperty] public partial Visibility EmptyStateVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility ItemsGridVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility ItemsListVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility ServerGroupsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility NewItemVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility WinScpImportVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial bool NewItemIsEnabled { get; set; } = true;
    [ObservableProperty] public partial bool WinScpImportIsEnabled { get; set; } = true;
    [ObservableProperty] public partial Visibility LicenseButtonVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility CompromisedFindingsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility CompromisedEmptyVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility CompromisedNotScannedVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility WeakFindingsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility ReusedFindingsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility LocalSecurityEmptyVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility SecurityNoPasswordsVisibility { get; set; } = Visibility.Visible;
    /// <summary>
    /// These four are assigned in the constructor, but ApplyFilter still falls back to defaults
    /// through null-conditional access when any of them is null.
    /// </summary>
    [ObservableProperty] public partial VaultViewModeChoice SelectedViewMode { get; set; }
    [ObservableProperty] public partial VaultSortChoice SelectedSort { get; set; }
    [ObservableProperty] public partial VaultTypeFilterChoice SelectedTypeFilter { get; set; }
    [ObservableProperty] public partial VaultSecurityFilterChoice SelectedSecurityFilter { get; set; }
    [ObservableProperty] public partial Visibility FrequentLoginsVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial Visibility FrequentLoginsEmptyVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial string NewItemButtonText { get; set; } = LanguageManager.Text("Nova stavka");
    [ObservableProperty] public partial Visibility CategoryEmptyVisibility { get; set; } = Visibility.Visible;
    [ObservableProperty] public partial Visibility CategoryGridVisibility { get; set; } = Visibility.Collapsed;
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial Visibility BusyVisibility { get; set; } = Visibility.Collapsed;

    /// <summary>
    /// Falls back to the enum's default value outside a bucket section.
    /// </summary>
    public VaultItemType DefaultNewItemType => SelectedBucket?.DefaultItemType ?? default(VaultItemType);
    public string SelectedSection => _selectedSection;
    public IReadOnlyList<VaultCategory> Categories => _allCategories;
    public IReadOnlyList<VaultCategory> Buckets => _buckets;
    /// <summary>
    /// Null for non-bucket sections, and for a bucket key whose bucket is not in _buckets.
    /// </summary>
    public VaultCategory? SelectedBucket => TryGetSelectedBucketId() is { } bucketId
        ? _buckets.FirstOrDefault(bucket => bucket.Id == bucketId)
        : null;
    public IReadOnlyList<VaultItem> DeletedItems => _deletedItems;
    public IReadOnlyList<VaultItem> ActiveItems => _allItems;

    public ObservableCollection<VaultPreviewItem> VisibleItems { get; } = [];
    public ObservableCollection<ServerCategoryGroup> ServerGroups { get; } = [];
    public ObservableCollection<VaultPreviewItem> RecentItems { get; } = [];
    public ObservableCollection<FrequentLoginPreview> FrequentLogins { get; } = [];
    public ObservableCollection<CategoryPreviewItem> VisibleCategories { get; } = [];
    public ObservableCollection<BucketPreviewItem> VisibleBuckets { get; } = [];
    public ObservableCollection<TagFilterChoice> AvailableTags { get; } = [];
    public ObservableCollection<CategoryFilterChoice> BucketCategoryChoices { get; } = [];
    public ObservableCollection<CompromisedPasswordPreview> CompromisedPasswordFindings { get; } = [];
    public ObservableCollection<SecurityFindingPreview> WeakPasswordFindings { get; } = [];
    public ObservableCollection<SecurityFindingPreview> ReusedPasswordFindings { get; } = [];
    public ObservableCollection<PairedDevicePreview> PairedDevices { get; } = [];
    public IReadOnlyList<VaultViewModeChoice> ViewModeChoices { get; }
    public IReadOnlyList<VaultSortChoice> SortChoices { get; }
    public IReadOnlyList<VaultTypeFilterChoice> TypeFilterChoices { get; }
    public IReadOnlyList<VaultSecurityFilterChoice> SecurityFilterChoices { get; }

    /// <summary>
    /// Builds the fixed selector lists, selects the first entry of each and generates an initial
    /// password. Setting the four selections runs their change hooks, so ApplyFilter already runs
    /// here against the still-empty lists.
    /// </summary>
    public MainPageViewModel()
    {
        ViewModeChoices = new ReadOnlyCollection<VaultViewModeChoice>(
        [
            new VaultViewModeChoice(VaultViewMode.Cards, LanguageManager.Text("Kartice")),
            new VaultViewModeChoice(VaultViewMode.CompactList, LanguageManager.Text("Kompaktna lista"))
        ]);
        SortChoices = new ReadOnlyCollection<VaultSortChoice>(
        [
            new VaultSortChoice(VaultItemSortMode.UpdatedNewest, LanguageManager.Text("Posljednje izmijenjeno")),
            new VaultSortChoice(VaultItemSortMode.TitleAscending, LanguageManager.Text("Naziv A–Z")),
            new VaultSortChoice(VaultItemSortMode.TypeAscending, LanguageManager.Text("Vrsta stavke")),
            new VaultSortChoice(VaultItemSortMode.FavoritesFirst, LanguageManager.Text("Omiljene prvo")),
            new VaultSortChoice(VaultItemSortMode.MostUsed, LanguageManager.Text("Najčešće korišteno"))
        ]);
        // The null entry means all types. The passkey type is offered only when the feature flag
        // is on, which matches the passkey filtering in the Set methods.
        var typeChoices = new List<VaultTypeFilterChoice> { new(null, LanguageManager.Text("Sve vrste")) };
        typeChoices.AddRange(Enum.GetValues<VaultItemType>()
            .Where(type => ProductFeatures.PasskeysEnabled || type != VaultItemType.Passkey)
            .Select(type => new VaultTypeFilterChoice(type, VaultPreviewItem.GetTypeLabel(type))));
        TypeFilterChoices = new ReadOnlyCollection<VaultTypeFilterChoice>(typeChoices);
        SecurityFilterChoices = new ReadOnlyCollection<VaultSecurityFilterChoice>(
        [
            new VaultSecurityFilterChoice(VaultSecurityFilter.All, LanguageManager.Text("Sva sigurnosna stanja")),
            new VaultSecurityFilterChoice(VaultSecurityFilter.Weak, LanguageManager.Text("Slabe lozinke")),
            new VaultSecurityFilterChoice(VaultSecurityFilter.Reused, LanguageManager.Text("Ponovljene lozinke")),
            new VaultSecurityFilterChoice(VaultSecurityFilter.Compromised, LanguageManager.Text("Kompromitovane nakon HIBP provjere")),
            new VaultSecurityFilterChoice(VaultSecurityFilter.LocallyHealthy, LanguageManager.Text("Bez lokalnih nalaza"))
        ]);
        SelectedViewMode = ViewModeChoices[0];
        SelectedSort = SortChoices[0];
        SelectedTypeFilter = TypeFilterChoices[0];
        SelectedSecurityFilter = SecurityFilterChoices[0];
        GeneratePassword();
    }

    /// <summary>
    /// Uses default options; the toolkit's source generator exposes it to the view as
    /// GeneratePasswordCommand.
    /// </summary>
    [RelayCommand]
    private void GeneratePassword() => GeneratedPassword = _passwordGenerator.Generate(new PasswordGenerationOptions());

    public void GeneratePasswordWithOptions(PasswordGenerationOptions options) => GeneratedPassword = _passwordGenerator.Generate(options);

    /// <summary>
    /// Copies the ids into the private set, so later changes to the caller's set have no effect
    /// here. Only the license button is refreshed; preview rows show the new lock state the next
    /// time SetItems, SetSiteIcons or another rebuilding call runs.
    /// </summary>
    public void SetLicenseAccess(IReadOnlySet<Guid> accessibleItemIds, bool hasUnlimitedItems)
    {
        ArgumentNullException.ThrowIfNull(accessibleItemIds);
        _accessibleItemIds.Clear();
        _accessibleItemIds.UnionWith(accessibleItemIds);
        _hasUnlimitedItems = hasUnlimitedItems;
        LicenseButtonVisibility = hasUnlimitedItems ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Deleted items are never locked, and nothing is locked under an unlimited license. Otherwise
    /// an item is locked unless its id was granted.
    /// </summary>
    public bool IsItemLocked(VaultItem item) => !item.IsDeleted && !_hasUnlimitedItems && !_accessibleItemIds.Contains(item.Id);

    /// <summary>
    /// Replaces the active items, dropping passkeys when the feature is off and sorting by newest
    /// update first. The rebuilds that follow run in an order where later steps read earlier
    /// results: security findings are refreshed before ApplyFilter reads their ids, and tag pruning
    /// runs before filtering.
    /// </summary>
    public void SetItems(IEnumerable<VaultItem> items)
    {
        _allItems.Clear();
        _allItems.AddRange(items.Where(item => ProductFeatures.PasskeysEnabled || item.Type != VaultItemType.Passkey).OrderByDescending(item => item.UpdatedAt));
        TotalItems = _allItems.Count;
        // Free-tier limit: at 10 or more items, creation and import are disabled unless the
        // license is unlimited.
        var canCreateMore = _hasUnlimitedItems || TotalItems < 10;
        NewItemIsEnabled = canCreateMore;
        WinScpImportIsEnabled = canCreateMore;
        FavoriteItemsCount = _allItems.Count(item => item.IsFavorite);

        // The first item is the newest because of the sort above; it is null for an empty vault.
        var latest = _allItems.FirstOrDefault();
        LastUpdatedLabel = latest is not null
            ? LanguageManager.Format("Posljednja izmjena {0:g}", latest.UpdatedAt.ToLocalTime())
            : LanguageManager.Text("Nema nedavnih izmjena");
        // Compromised findings refer to the previous item set, so they are discarded and the
        // section goes back to not scanned.
        ResetCompromisedPasswordScan();
        UpdateSecurityMetrics();
        UpdateRecentItems();
        UpdateFrequentLogins();
        UpdateAvailableTags();
        UpdateBuckets();
        UpdateBucketCategoryChoices();
        UpdateSectionActions();
        ApplyFilter();
        ApplyCategoryFilter();
    }

    /// <summary>
    /// Replaces the compromised findings with the scan result and sets the count and status label.
    /// It then reapplies the filter so the compromised security filter uses the new ids.
    /// </summary>
    public void SetCompromisedPasswordScanResult(CompromisedPasswordScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        CompromisedPasswordFindings.Clear();
        foreach (var finding in result.Findings)
        {
            CompromisedPasswordFindings.Add(new CompromisedPasswordPreview(
                finding.ItemId,
                finding.ItemTitle,
                SecurityFindingLocalization.FieldLabel(finding.FieldLabel),
                finding.Occurrences,
                finding.Occurrences == 1
                    ? LanguageManager.Text("Pronađena jednom u poznatim kompromitovanim podacima")
                    : LanguageManager.Format("Pronađena {0:N0} puta u poznatim kompromitovanim podacima", finding.Occurrences))
            {
                Severity = LanguageManager.Text("Kritična")
            });
        }

        CompromisedPasswordCount = result.Findings.Count;
        CompromisedPasswordStatusLabel = result.Findings.Count == 0
            ? LanguageManager.Text("0 pronađenih")
            : LanguageManager.Format("{0} pronađenih", result.Findings.Count);
        // A received result, even an empty one, counts as a scan, so the not-scanned message is
        // hidden from here on.
        CompromisedNotScannedVisibility = Visibility.Collapsed;
        CompromisedFindingsVisibility = result.Findings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CompromisedEmptyVisibility = result.Findings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    /// <summary>
    /// The page's one status path: the page shows these on its status banner.
    /// </summary>
    public event Action<string, InfoBarSeverity>? StatusReported;

    /// <summary>
    /// Raised by ClearStatus as the counterpart of StatusReported.
    /// </summary>
    public event Action? StatusCleared;

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    public void ReportStatus(string message, InfoBarSeverity severity) => StatusReported?.Invoke(message, severity);

    public void ClearStatus() => StatusCleared?.Invoke();

    /// <summary>
    /// Rebuilds from the devices of the remaining rows, which also re-sorts and recounts them; an
    /// unknown id leaves the list as it was.
    /// </summary>
    public void RemovePairedDevice(Guid deviceId)
    {
        SetPairedDevices(PairedDevices.Where(row => row.Id != deviceId).Select(row => row.Device).ToList());
    }

    public async Task FindCompromisedPasswordsAsync(
        Pritabex.Application.Accounts.LocalAccountSession session,
        PwnedPasswordService client,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Scans only the active items, not the trash, and applies the result through
        // SetCompromisedPasswordScanResult.
        SetCompromisedPasswordScanResult(await client.ScanAsync(ActiveItems, cancellationToken));
    }

    /// <summary>
    /// A resolved finding has nothing left to fix, so its dialog offers no action.
    /// </summary>
    public void UpdateSecurityFindingDetailChoices(
        SecurityFindingPreview finding,
        ref string? primaryButton,
        ref string secondaryButton)
    {
        // Any other lifecycle leaves both buttons as the caller set them.
        if (finding.Lifecycle == SecurityFindingLifecycle.Resolved)
        {
            primaryButton = null;
        }
    }

    /// <summary>
    /// Nothing stores a finding's lifecycle: it lasts until the next scan or vault change.
    /// </summary>
    public Task SetCompromisedPasswordLifecycleAsync(
        CompromisedPasswordPreview finding,
        SecurityFindingLifecycle lifecycle,
        Guid itemId)
    {
        // IndexOf finds the first element equal to finding. The ItemId check only allows the
        // update when the finding belongs to the given item.
        var index = CompromisedPasswordFindings.IndexOf(finding);
        if (index >= 0 && finding.ItemId == itemId)
        {
            // The with expression makes a changed copy, and assigning by index replaces the
            // element so the bound row updates.
            CompromisedPasswordFindings[index] = finding with { Lifecycle = lifecycle };
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the compromised section to its not-scanned state with no findings.
    /// </summary>
    private void ResetCompromisedPasswordScan()
    {
        CompromisedPasswordFindings.Clear();
        CompromisedPasswordCount = 0;
        CompromisedPasswordStatusLabel = LanguageManager.Text("Nije provjereno");
        CompromisedNotScannedVisibility = Visibility.Visible;
        CompromisedFindingsVisibility = Visibility.Collapsed;
        CompromisedEmptyVisibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Merges into the existing map, so ids missing from icons keep their current entries. The
    /// views are rebuilt only when at least one id received a new icon or a different instance,
    /// compared by reference.
    /// </summary>
    public void SetSiteIcons(IReadOnlyDictionary<Guid, ImageSource> icons)
    {
        ArgumentNullException.ThrowIfNull(icons);
        var changed = false;
        foreach (var (id, icon) in icons)
        {
            if (!_siteIcons.TryGetValue(id, out var current) || !ReferenceEquals(current, icon))
            {
                _siteIcons[id] = icon;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        UpdateRecentItems();
        UpdateFrequentLogins();
        ApplyFilter();
    }

    /// <summary>
    /// Replaces every usage entry. Frequent logins and the most-used sort both read them, so both
    /// are refreshed.
    /// </summary>
    public void SetLoginUsage(IEnumerable<Pritabex.Application.Browser.LoginUsageEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _loginUsage.Clear();
        _loginUsage.AddRange(entries);
        UpdateFrequentLogins();
        ApplyFilter();
    }

    /// <summary>
    /// Deleted items are ordered by DeletedAt, or by UpdatedAt when DeletedAt is missing. The
    /// section actions are refreshed because the trash button hides when the trash is empty.
    /// </summary>
    public void SetDeletedItems(IEnumerable<VaultItem> items)
    {
        _deletedItems.Clear();
        _deletedItems.AddRange(items
            .Where(item => ProductFeatures.PasskeysEnabled || item.Type != VaultItemType.Passkey)
            .OrderByDescending(item => item.DeletedAt ?? item.UpdatedAt));
        UpdateSectionActions();
        ApplyFilter();
    }

    /// <summary>
    /// Splits one list into buckets (excluding passkey buckets when the feature is off) and
    /// ordinary categories, each ordered by SortOrder and then Name. CategoryCount counts ordinary
    /// categories only. Rebuilding the choices keeps the current bucket category selection where it
    /// still exists.
    /// </summary>
    public void SetCategories(IEnumerable<VaultCategory> categories)
    {
        var allCategories = categories.ToList();
        _buckets.Clear();
        _buckets.AddRange(allCategories
            .Where(category => category.IsBucket
                && (ProductFeatures.PasskeysEnabled || category.DefaultItemType != VaultItemType.Passkey))
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name));
        _allCategories.Clear();
        _allCategories.AddRange(allCategories
            .Where(category => !category.IsBucket)
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name));
        CategoryCount = _allCategories.Count;
        UpdateBuckets();
        UpdateBucketCategoryChoices();
        ApplyFilter();
        ApplyCategoryFilter();
    }
}
