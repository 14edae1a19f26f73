/*
 * Loads, validates, saves and soft-deletes a session account's vault categories, which are stored
 * as encrypted JSON records. Each operation copies the session's vault key and uses keyProtector
 * with a context made of the account, record id, "Category", revision and schema version. The key
 * and any plaintext buffers are zeroed in finally blocks. SaveAsync and DeleteAsync first call
 * LoadAsync to check the new state against the current categories. They then write a record at the
 * next revision and pass the caller's revision to the store as the expected revision. Deleting
 * writes an encrypted tombstone record flagged IsDeleted rather than removing anything.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.Application.Vaults;

public sealed class VaultCategoryService
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching. The same options
    /// serialize in SaveAsync and deserialize in LoadAsync, so the two stay in step.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Written into each new record and its encryption context. On load, the context uses the
    /// schema version stored on each record instead.
    /// </summary>
    private const int RecordSchemaVersion = 1;
    private IVaultCategoryStore store;
    private VaultKeyProtector keyProtector;

    public VaultCategoryService(IVaultCategoryStore store, VaultKeyProtector keyProtector)
    {
        this.store = store;
        this.keyProtector = keyProtector;
    }

    public async Task<IReadOnlyList<VaultCategory>> LoadAsync(LocalAccountSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This key buffer is wiped in the outer finally, after every record is processed or as
        // soon as any record fails.
        byte[] vaultKey = session.CopyVaultKey();
        try
        {
            IReadOnlyList<EncryptedVaultCategoryRecord> records = await store.LoadVaultCategoriesAsync(session.AccountId, vaultKey, false, cancellationToken).ConfigureAwait(false);
            List<VaultCategory> categories = new(records.Count);
            foreach (EncryptedVaultCategoryRecord record in records)
            {
                // The context is rebuilt from the stored record's own id, revision and schema
                // version, matching the values SaveAsync and DeleteAsync passed when they
                // protected the payload.
                byte[] plaintext = keyProtector.UnprotectRecord(vaultKey, record.Payload, CreateContext(session.AccountId, record));
                try
                {
                    VaultCategory category = JsonSerializer.Deserialize<VaultCategory>(plaintext, JsonOptions)
                        ?? throw new InvalidDataException("Šifrirana kategorija je prazna ili neispravna.");
                    // The decrypted JSON must agree with the unencrypted record's Id and Revision.
                    // A mismatch throws, and the whole load fails rather than skipping that
                    // record.
                    if (category.Id != record.Id || category.Revision != record.Revision)
                    {
                        throw new InvalidDataException("Šifrirana kategorija nema ispravne metapodatke.");
                    }

                    categories.Add(category);
                }
                finally
                {
                    // Each record's plaintext is wiped immediately, whether deserialization
                    // succeeded or threw.
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }

            // Example: (SortOrder 1, "B"), (1, "A") and (0, "Z") come back as Z, A, B.
            return categories.OrderBy(static category => category.SortOrder).ThenBy(static category => category.Name).ToList();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    public async Task<VaultCategory> SaveAsync(
        LocalAccountSession session,
        VaultCategory category,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(category);
        // Every save decrypts all categories so Validate can compare against siblings, parents and
        // buckets.
        IReadOnlyList<VaultCategory> categories = await LoadAsync(session, cancellationToken).ConfigureAwait(false);
        Validate(category, categories);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The caller's revision is the expected revision, and 0 marks a new category. Example:
        // revision 3 is saved as 4, and the store is told to expect 3. At revision 0, CreatedAt is
        // set to now.
        long expectedRevision = category.Revision;
        // The returned copy carries a trimmed name and a normalized colour; NormalizeColor may
        // throw here, before anything is written. IsDeleted is forced back to false.
        VaultCategory saved = category with
        {
            Name = category.Name.Trim(),
            Color = NormalizeColor(category.Color),
            Revision = expectedRevision + 1,
            CreatedAt = expectedRevision == 0 ? now : category.CreatedAt,
            UpdatedAt = now,
            IsDeleted = false,
        };
        byte[] vaultKey = session.CopyVaultKey();
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(saved, JsonOptions);
        try
        {
            // The context uses the new revision, which is the revision stored on the record, so
            // CreateContext produces the same values on load.
            ProtectedPayload payload = keyProtector.ProtectRecord(
                vaultKey,
                plaintext,
                new VaultRecordContext(session.AccountId, saved.Id, "Category", saved.Revision, RecordSchemaVersion));
            await store.SaveVaultCategoryAsync(
                session.AccountId,
                vaultKey,
                new EncryptedVaultCategoryRecord
                {
                    Id = saved.Id,
                    Revision = saved.Revision,
                    SchemaVersion = RecordSchemaVersion,
                    UpdatedAt = saved.UpdatedAt,
                    IsDeleted = false,
                    Payload = payload,
                },
                expectedRevision,
                cancellationToken).ConfigureAwait(false);
            // Callers should keep this returned copy, because its Revision is the expected
            // revision for the next save or delete.
            return saved;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    public async Task DeleteAsync(LocalAccountSession session, VaultCategory category, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(category);
        // Revision 0 means the category was never saved, so there is no stored record to
        // supersede.
        if (category.Revision < 1)
        {
            throw new InvalidOperationException("Nespremljena kategorija se ne može obrisati.");
        }
        IReadOnlyList<VaultCategory> categories = await LoadAsync(session, cancellationToken).ConfigureAwait(false);
        // Deletion is refused while any loaded category names this one as its parent or as its
        // bucket.
        if (categories.Any(candidate => candidate.ParentId == category.Id || candidate.BucketId == category.Id))
        {
            throw new InvalidOperationException(category.IsBucket
                ? "Buket sadrži kategorije i ne može se obrisati."
                : "Kategorija ima podkategorije i ne može se obrisati.");
        }

        long nextRevision = category.Revision + 1;
        byte[] vaultKey = session.CopyVaultKey();
        // The tombstone carries only the Id and a deletion time; the name, colour and other fields
        // are not written again.
        byte[] tombstone = JsonSerializer.SerializeToUtf8Bytes(new { category.Id, DeletedAt = DateTimeOffset.UtcNow }, JsonOptions);
        try
        {
            ProtectedPayload payload = keyProtector.ProtectRecord(
                vaultKey,
                tombstone,
                new VaultRecordContext(session.AccountId, category.Id, "Category", nextRevision, RecordSchemaVersion));
            // Same revision step as SaveAsync: the record goes in at Revision + 1, with the
            // caller's Revision as the expected value.
            await store.SaveVaultCategoryAsync(
                session.AccountId,
                vaultKey,
                new EncryptedVaultCategoryRecord
                {
                    Id = category.Id,
                    Revision = nextRevision,
                    SchemaVersion = RecordSchemaVersion,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    IsDeleted = true,
                    Payload = payload,
                },
                category.Revision,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tombstone);
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Takes the schema version from the stored record rather than RecordSchemaVersion, so older
    /// records are opened with the version they were written under.
    /// </summary>
    private static VaultRecordContext CreateContext(Guid accountId, EncryptedVaultCategoryRecord record)
    {
        return new VaultRecordContext(accountId, record.Id, "Category", record.Revision, record.SchemaVersion);
    }

    /// <summary>
    /// Checks run in order: id and name, sibling name uniqueness, self-parenting, bucket placement,
    /// then a walk up the parent chain for cycles. The first failure throws ArgumentException.
    /// </summary>
    private static void Validate(VaultCategory category, IReadOnlyList<VaultCategory> categories)
    {
        // The 80-character limit applies to the trimmed name, so surrounding spaces do not count.
        if (category.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(category.Name)
            || category.Name.Trim().Length > 80)
        {
            throw new ArgumentException("Naziv kategorije je obavezan i može imati najviše 80 znakova.", nameof(category));
        }
        // Only categories at the same level are compared: same IsBucket, BucketId and ParentId.
        // Trimmed names are compared ordinally ignoring case, so " work" clashes with "Work". The
        // category's own stored copy is excluded by Id, so saving it under an unchanged name
        // passes.
        if (categories.Any(candidate => candidate.Id != category.Id
            && candidate.IsBucket == category.IsBucket
            && candidate.BucketId == category.BucketId
            && candidate.ParentId == category.ParentId
            && string.Equals(candidate.Name.Trim(), category.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Kategorija s tim nazivom već postoji na istom nivou.", nameof(category));
        }
        if (category.ParentId == category.Id)
        {
            throw new ArgumentException("Kategorija ne može biti vlastita nadkategorija.", nameof(category));
        }
        // A bucket must be top-level, with neither a bucket nor a parent.
        if (category.IsBucket)
        {
            if (category.BucketId is not null || category.ParentId is not null)
            {
                throw new ArgumentException("Buket ne može pripadati drugom buketu ili nadkategoriji.", nameof(category));
            }
        }
        else
        {
            // The bucket may be a saved bucket or one of the default buckets. The parent checks
            // below run only inside this branch.
            if (category.BucketId is Guid bucketId)
            {
                if (!categories.Any(candidate => candidate.Id == bucketId && candidate.IsBucket)
                    && !DefaultVaultBuckets.Create().Any(candidate => candidate.Id == bucketId))
                {
                    throw new ArgumentException("Odabrani buket ne postoji.", nameof(category));
                }
                if (category.ParentId is Guid categoryParentId)
                {
                    VaultCategory? parent = categories.FirstOrDefault(candidate => candidate.Id == categoryParentId);
                    // The parent must be a loaded, non-bucket category in the same bucket.
                    if (parent is null || parent.IsBucket || parent.BucketId != bucketId)
                    {
                        throw new ArgumentException("Nadkategorija mora pripadati istom buketu.", nameof(category));
                    }
                }
            }
        }

        // Walks up from the proposed parent using the stored ParentIds, with the category's own id
        // already marked as visited. Example: stored B has parent A, and A is saved with parent B.
        // The walk visits {A}, adds B, reaches A again and throws. The walk stops when a parent is
        // missing from the list or has no parent.
        Guid? parentId = category.ParentId;
        HashSet<Guid> visited = [category.Id];
        while (parentId is not null)
        {
            if (!visited.Add(parentId.Value))
            {
                throw new ArgumentException("Hijerarhija kategorija sadrži kružnu vezu.", nameof(category));
            }
            parentId = categories.FirstOrDefault(candidate => candidate.Id == parentId.Value)?.ParentId;
        }
    }

    private static string NormalizeColor(string? color)
    {
        // Blank input gets a fixed default colour; otherwise the value is trimmed and upper-cased.
        // Example: " #a1b2c3 " becomes "#A1B2C3", while "#abc" fails the length check.
        string normalized = string.IsNullOrWhiteSpace(color) ? "#4F8CFF" : color.Trim().ToUpperInvariant();
        if (normalized.Length != 7 || normalized[0] != '#' || !normalized[1..].All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Boja mora biti u formatu #RRGGBB.", nameof(color));
        }

        return normalized;
    }
}
