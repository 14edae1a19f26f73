using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pritabex.Application.Accounts;
using Pritabex.Application.IO;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Transfers;

public sealed record VaultExchangeExportResult(string Path, int ItemCount, int CategoryCount);

/// <summary>
/// Plaintext PRITABEX JSON export and import of items and categories. Imported items and new
/// categories get fresh ids; an item whose content hash already exists in the vault is a duplicate.
/// </summary>
public sealed class VaultExchangeService
{
    public const long MaximumFileSizeBytes = 256L * 1024 * 1024;
    private const string FormatName = "pritabex-exchange";
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    private readonly VaultItemService _itemService;
    private readonly VaultCategoryService _categoryService;

    public VaultExchangeService(VaultItemService itemService, VaultCategoryService categoryService)
    {
        _itemService = itemService;
        _categoryService = categoryService;
    }

    public async Task<VaultExchangeExportResult> ExportAsync(
        LocalAccountSession session,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var items = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var categories = await _categoryService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var document = new ExchangeDocument(
            FormatName,
            FormatVersion,
            DateTimeOffset.UtcNow,
            categories.Select(category => new VaultExchangeCategory(
                category.Id,
                category.Name,
                category.IsBucket,
                category.BucketId,
                category.ParentId,
                category.IsVisibleInSidebar,
                category.DefaultItemType,
                category.SystemKey ?? string.Empty,
                category.Color ?? string.Empty,
                category.Icon ?? string.Empty,
                category.SortOrder)).ToList(),
            items.Select(item => JsonSerializer.SerializeToElement(item, item.GetType(), JsonOptions)).ToList());

        await using (var stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        return new VaultExchangeExportResult(fullPath, items.Count, categories.Count);
    }

    public async Task<VaultExchangeImportPreview> PreviewImportAsync(
        string path,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var file = BoundedFileReader.CheckSize(
            path, MaximumFileSizeBytes, "Odabrana PRITABEX JSON datoteka ne postoji.", "PRITABEX JSON je prazan ili veći od podržanih 256 MiB.");

        var bytes = await File.ReadAllBytesAsync(file.FullName, cancellationToken).ConfigureAwait(false);
        var sourceHash = SHA256.HashData(bytes);
        ExchangeDocument document;
        try
        {
            document = JsonSerializer.Deserialize<ExchangeDocument>(bytes, JsonOptions)
                ?? throw new InvalidDataException("PRITABEX JSON je prazan.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Datoteka nije ispravan PRITABEX JSON izvoz.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
        if (document.Format != FormatName || document.Version != FormatVersion || document.Categories is null || document.Items is null)
        {
            throw new InvalidDataException("Datoteka nije podržan PRITABEX JSON izvoz.");
        }

        var categoriesById = document.Categories.GroupBy(category => category.SourceId).ToDictionary(group => group.Key, group => group.First());
        var existing = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var hashes = existing.Select(CreateSourceHash).ToHashSet(StringComparer.Ordinal);
        var rows = new List<VaultExchangePreviewRow>();
        var candidates = new List<VaultExchangeCandidate>();
        var missingCategories = 0;
        foreach (var element in document.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rowNumber = rows.Count + 1;
            var item = TryReadItem(element);
            if (item is null)
            {
                rows.Add(new VaultExchangePreviewRow($"Stavka {rowNumber}", "Nepoznato", string.Empty,
                    VaultExchangeImportDisposition.Invalid, "zapis nije ispravna PRITABEX stavka."));
                continue;
            }

            if (item.CategoryId is { } categoryId && !categoriesById.ContainsKey(categoryId))
            {
                missingCategories++;
            }
            var (disposition, reason) = string.IsNullOrWhiteSpace(item.Title)
                ? (VaultExchangeImportDisposition.Invalid, "stavka nema naziv.")
                // Add also marks the second of two identical rows in the file as a duplicate.
                : hashes.Add(CreateSourceHash(item))
                    ? (VaultExchangeImportDisposition.Ready, string.Empty)
                    : (VaultExchangeImportDisposition.Duplicate, "Identična stavka već postoji u sefu ili datoteci.");
            candidates.Add(new VaultExchangeCandidate(item.Id, item, disposition, reason));
            rows.Add(new VaultExchangePreviewRow(string.IsNullOrWhiteSpace(item.Title) ? $"Stavka {rowNumber}" : item.Title,
                item.Type.ToString(), BuildCategoryPath(item.CategoryId, categoriesById), disposition, reason));
        }

        return new VaultExchangeImportPreview(
            file.FullName,
            document.ExportedAt,
            rows,
            rows.Count(row => row.Disposition == VaultExchangeImportDisposition.Ready),
            rows.Count(row => row.Disposition == VaultExchangeImportDisposition.Duplicate),
            rows.Count(row => row.Disposition == VaultExchangeImportDisposition.Invalid),
            missingCategories)
        {
            SourceHash = sourceHash,
            Categories = document.Categories,
            Candidates = candidates
        };
    }

    public async Task<VaultExchangeImportResult> ImportAsync(
        VaultExchangeImportPreview preview,
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(session);
        await _itemService.EnsureCanCreateAsync(session, preview.ReadyCount, cancellationToken).ConfigureAwait(false);

        var (categoryMap, createdCategories) = await ImportCategoriesAsync(preview.Categories, session, cancellationToken)
            .ConfigureAwait(false);
        // Hashes are rebuilt from the vault now, so items saved since the preview are not imported twice.
        var existing = await _itemService.LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var hashes = existing.Select(CreateSourceHash).ToHashSet(StringComparer.Ordinal);
        var imported = 0;
        var skippedDuplicates = 0;
        foreach (var candidate in preview.Candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (candidate.Disposition == VaultExchangeImportDisposition.Invalid)
            {
                continue;
            }
            if (!hashes.Add(CreateSourceHash(candidate.Item)))
            {
                skippedDuplicates++;
                continue;
            }

            var bucketId = candidate.Item.BucketId is { } sourceBucket ? ResolveCategory(sourceBucket, categoryMap) : null;
            var categoryId = candidate.Item.CategoryId is { } sourceCategory ? ResolveCategory(sourceCategory, categoryMap) : null;
            await _itemService.SaveAsync(
                session,
                candidate.Item with
                {
                    Id = Guid.NewGuid(),
                    Revision = 0,
                    BucketId = bucketId ?? DefaultVaultBuckets.ForType(candidate.Item.Type),
                    CategoryId = categoryId
                },
                cancellationToken).ConfigureAwait(false);
            imported++;
        }

        return new VaultExchangeImportResult(imported, skippedDuplicates, preview.InvalidCount, createdCategories);
    }

    /// <summary>
    /// Buckets first, then categories from the top down, so every parent is mapped before its
    /// children. A category matching an existing one on the same level is reused, not created.
    /// </summary>
    private async Task<(Dictionary<Guid, Guid> Map, int Created)> ImportCategoriesAsync(
        IReadOnlyList<VaultExchangeCategory> source,
        LocalAccountSession session,
        CancellationToken cancellationToken)
    {
        var categories = (await _categoryService.LoadAsync(session, cancellationToken).ConfigureAwait(false)).ToList();
        var map = new Dictionary<Guid, Guid>();
        var created = 0;
        var defaults = DefaultVaultBuckets.Create().ToList();
        foreach (var category in source.OrderBy(category => category.IsBucket ? 0 : 1).ThenBy(category => Depth(category, source)))
        {
            var bucketId = category.BucketSourceId is { } sourceBucket ? ResolveCategory(sourceBucket, map) : null;
            var parentId = category.ParentSourceId is { } sourceParent ? ResolveCategory(sourceParent, map) : null;
            var match = category.IsBucket
                ? categories.FirstOrDefault(existing => existing.IsBucket && IsSameBucket(existing, category))
                  // A default bucket need not be stored to be used.
                  ?? defaults.FirstOrDefault(bucket => IsSameBucket(bucket, category))
                : categories.FirstOrDefault(existing => !existing.IsBucket
                    && existing.BucketId == bucketId
                    && existing.ParentId == parentId
                    && string.Equals(existing.Name.Trim(), category.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                map[category.SourceId] = match.Id;
                continue;
            }

            var saved = await _categoryService.SaveAsync(
                session,
                new VaultCategory
                {
                    Name = category.Name,
                    IsBucket = category.IsBucket,
                    BucketId = category.IsBucket ? null : bucketId,
                    ParentId = category.IsBucket ? null : parentId,
                    IsVisibleInSidebar = category.IsVisibleInSidebar,
                    DefaultItemType = category.DefaultItemType,
                    SystemKey = string.IsNullOrEmpty(category.SystemKey) ? null : category.SystemKey,
                    Color = category.Color,
                    Icon = string.IsNullOrEmpty(category.Icon) ? null : category.Icon,
                    SortOrder = category.SortOrder
                },
                cancellationToken).ConfigureAwait(false);
            categories.Add(saved);
            map[category.SourceId] = saved.Id;
            created++;
        }

        return (map, created);
    }

    private static bool IsSameBucket(VaultCategory bucket, VaultExchangeCategory category)
        => bucket.Id == category.SourceId
           || (!string.IsNullOrEmpty(category.SystemKey) && bucket.SystemKey == category.SystemKey)
           || string.Equals(bucket.Name.Trim(), category.Name.Trim(), StringComparison.OrdinalIgnoreCase);

    private static Guid? ResolveCategory(Guid sourceId, IReadOnlyDictionary<Guid, Guid> map)
        => map.TryGetValue(sourceId, out var targetId) ? targetId
            : DefaultVaultBuckets.Create().Any(bucket => bucket.Id == sourceId) ? sourceId
            : null;

    private static int Depth(VaultExchangeCategory category, IReadOnlyList<VaultExchangeCategory> all)
    {
        var depth = 0;
        var seen = new HashSet<Guid>();
        // A parent cycle or a parent missing from the file ends the walk.
        for (var parentId = category.ParentSourceId; parentId is { } id && seen.Add(id); depth++)
        {
            parentId = all.FirstOrDefault(candidate => candidate.SourceId == id)?.ParentSourceId;
        }
        return depth;
    }

    private static string BuildCategoryPath(Guid? categoryId, IReadOnlyDictionary<Guid, VaultExchangeCategory> categories)
    {
        var names = new List<string>();
        var seen = new HashSet<Guid>();
        for (var id = categoryId; id is { } current && seen.Add(current) && categories.TryGetValue(current, out var category);
             id = category.ParentSourceId)
        {
            names.Insert(0, category.Name);
        }
        return string.Join(" / ", names);
    }

    private static VaultItem? TryReadItem(JsonElement element)
    {
        try
        {
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String
                || !Enum.TryParse<VaultItemType>(typeElement.GetString(), ignoreCase: true, out var type))
            {
                return null;
            }
            var itemType = type switch
            {
                VaultItemType.Login => typeof(LoginItem),
                VaultItemType.SoftwareLicense => typeof(SoftwareLicenseItem),
                VaultItemType.SecureNote => typeof(SecureNoteItem),
                VaultItemType.Identity => typeof(IdentityItem),
                VaultItemType.PaymentCard => typeof(PaymentCardItem),
                VaultItemType.BankAccount => typeof(BankAccountItem),
                VaultItemType.Server => typeof(ServerItem),
                VaultItemType.SshKey or VaultItemType.ApiCredential => typeof(SecretKeyItem),
                VaultItemType.Passkey => typeof(PasskeyItem),
                VaultItemType.Custom => typeof(CustomVaultItem),
                _ => null
            };
            return itemType is null ? null : (VaultItem?)element.Deserialize(itemType, JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Hashes the item's content without its id, revision, dates and placement, so the same
    /// item exported from one vault matches its copy imported into another.
    /// </summary>
    private static string CreateSourceHash(VaultItem item)
    {
        var normalized = item with
        {
            Id = Guid.Empty,
            Revision = 0,
            CreatedAt = default,
            UpdatedAt = default,
            IsDeleted = false,
            DeletedAt = null,
            BucketId = null,
            CategoryId = null,
            Tags = new SortedSet<string>(item.Tags, StringComparer.OrdinalIgnoreCase)
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(normalized, normalized.GetType(), JsonOptions);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            // The serialized item holds its secrets.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private sealed record ExchangeDocument(
        string Format,
        int Version,
        DateTimeOffset ExportedAt,
        IReadOnlyList<VaultExchangeCategory> Categories,
        IReadOnlyList<JsonElement> Items);
}
