/*
 * Loads, saves, soft-deletes, restores and permanently deletes one account's vault items, which
 * are kept only as encrypted records. On a write, the item is serialized to JSON and encrypted
 * with a copy of the session vault key. The encryption context holds the account, item id, type,
 * new revision and schema version, and the store is given the previous revision as the expected
 * one. On a read, the record is decrypted with the same context rebuilt from its stored fields,
 * and the decrypted item must agree with those fields. Without an unlimited entitlement, at most
 * ten live items may exist, and only the ten earliest created (ties broken by Id) can be opened or
 * edited. SaveAsync, RestoreAsync and EnsureCanCreateAsync hold a one-slot semaphore around their
 * limit check and write, so on this instance two of them cannot both pass the check before either
 * writes.
 */
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pritabex.Application.Accounts;
using Pritabex.Application.Licensing;
using Pritabex.Domain;
using Pritabex.Security;

namespace Pritabex.Application.Vaults;

public sealed class VaultItemService
{
    /// <summary>
    /// Web defaults write camelCase property names and read case-insensitively. Enums are written
    /// as camelCase strings, but integer enum values are still accepted on read. IsLegacyTombstone
    /// relies on the camelCase "title" name this produces.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
    /// <summary>
    /// Written into every new record and its encryption context. Reads rebuild the context from the
    /// version stored in each record, not from this constant.
    /// </summary>
    private const int RecordSchemaVersion = 1;

    private readonly IVaultItemStore _store;
    private readonly VaultKeyProtector _keyProtector;
    private readonly IVaultEntitlementProvider _entitlementProvider;
    /// <summary>
    /// Allows one holder at a time, and only within this service instance.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public VaultItemService(
        IVaultItemStore store,
        VaultKeyProtector keyProtector,
        IVaultEntitlementProvider? entitlementProvider = null)
    {
        _store = store;
        _keyProtector = keyProtector;
        // With no provider given, every account is treated as having unlimited items.
        _entitlementProvider = entitlementProvider ?? new UnlimitedVaultEntitlementProvider();
    }

    public async Task<IReadOnlyList<VaultItem>> LoadAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
        => await LoadByDeletionStateAsync(session, deleted: false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// An unlimited entitlement returns every live item id. Otherwise items are ordered by
    /// CreatedAt, then Id, and the first ten are kept, so with 12 items the two newest are
    /// excluded. Passing loadedItems skips a second load and decryption; it should be the live list
    /// from LoadAsync.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetAccessibleItemIdsAsync(
        LocalAccountSession session,
        IReadOnlyList<VaultItem>? loadedItems = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var items = loadedItems ?? await LoadAsync(session, cancellationToken).ConfigureAwait(false);
        if (await _entitlementProvider.HasUnlimitedItemsAsync(session, cancellationToken).ConfigureAwait(false))
        {
            return items.Select(item => item.Id).ToHashSet();
        }

        return items
            .OrderBy(item => item.CreatedAt)
            .ThenBy(item => item.Id)
            .Take(10)
            .Select(item => item.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Loads once and reuses that list for the access check, so the result is the accessible subset
    /// in store order.
    /// </summary>
    public async Task<IReadOnlyList<VaultItem>> LoadAccessibleAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        var items = await LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var accessibleIds = await GetAccessibleItemIdsAsync(session, items, cancellationToken).ConfigureAwait(false);
        return items.Where(item => accessibleIds.Contains(item.Id)).ToArray();
    }

    /// <summary>
    /// Because the ids come from live items only, an id that is deleted, unknown or beyond the
    /// first ten all raise the same plan-lock exception.
    /// </summary>
    public async Task EnsureCanAccessAsync(
        LocalAccountSession session,
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (itemId == Guid.Empty)
        {
            throw new ArgumentException("Stavka nije ispravna.", nameof(itemId));
        }

        var accessibleIds = await GetAccessibleItemIdsAsync(session, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (!accessibleIds.Contains(itemId))
        {
            throw new VaultItemLockedByPlanException(10);
        }
    }

    public async Task<IReadOnlyList<VaultItem>> LoadDeletedAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
        => await LoadByDeletionStateAsync(session, deleted: true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Rebuilds each record's encryption context from its stored id, type, revision and schema
    /// version, matching what SaveRecordAsync bound at write time. Any decryption failure or
    /// metadata mismatch throws, so the caller gets either every matching item or none.
    /// </summary>
    private async Task<IReadOnlyList<VaultItem>> LoadByDeletionStateAsync(
        LocalAccountSession session,
        bool deleted,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A private copy of the key, zeroed in the outer finally after all records are processed
        // or on the first exception.
        var vaultKey = session.CopyVaultKey();
        try
        {
            var records = await _store.LoadVaultRecordsAsync(session.AccountId, vaultKey, deleted, cancellationToken)
                .ConfigureAwait(false);
            var loaded = new List<VaultItem>(records.Count);
            // Filters on IsDeleted here as well, so only records in the requested state are
            // decrypted, whatever the store returns.
            foreach (var record in records.Where(record => record.IsDeleted == deleted))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var context = CreateContext(session.AccountId, record);
                // Decryption runs before the inner try; the inner finally only zeroes plaintext
                // that was actually produced.
                var plaintext = _keyProtector.UnprotectRecord(vaultKey, record.Payload, context);
                try
                {
                    // In the deleted set, a payload whose JSON has no "title" property is skipped
                    // rather than deserialized.
                    if (deleted && IsLegacyTombstone(plaintext))
                    {
                        continue;
                    }

                    var item = Deserialize(plaintext, record.ItemType);
                    // The decrypted id, type, revision and deleted flag must equal the unencrypted
                    // record fields, or the whole load fails.
                    if (item.Id != record.Id || item.Type != record.ItemType || item.Revision != record.Revision ||
                        item.IsDeleted != record.IsDeleted)
                    {
                        throw new InvalidDataException("Šifrirani zapis nema ispravne metapodatke.");
                    }

                    loaded.Add(item);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }

            return loaded;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Revision 0 marks a new item, which needs a free slot; any other revision must be within the
    /// accessible ten. For an item at revision 3, the stored record gets revision 4 and the store
    /// is told to expect 3. CreatedAt is stamped only for new items. The deletion flags are always
    /// cleared, so the item is written as live.
    /// </summary>
    public async Task<VaultItem> SaveAsync(
        LocalAccountSession session,
        VaultItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(item);
        // Validation runs before waiting on the gate, so invalid input fails without queuing.
        Validate(item);
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            var expectedRevision = item.Revision;
            if (expectedRevision == 0)
            {
                await EnsureCanCreateCoreAsync(session, requestedCount: 1, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await EnsureCanAccessCoreAsync(session, item.Id, cancellationToken).ConfigureAwait(false);
            }

            var savedItem = item with
            {
                Revision = expectedRevision + 1,
                CreatedAt = expectedRevision == 0 ? now : item.CreatedAt,
                UpdatedAt = now,
                IsDeleted = false,
                DeletedAt = null
            };
            await SaveRecordAsync(session, savedItem, expectedRevision, cancellationToken).ConfigureAwait(false);
            return savedItem;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// A negative count throws, and zero returns without taking the gate. The gate is released
    /// before returning, so a passing check reserves no slots for a later save.
    /// </summary>
    public async Task EnsureCanCreateAsync(
        LocalAccountSession session,
        int requestedCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (requestedCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedCount));
        }

        if (requestedCount == 0)
        {
            return;
        }

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureCanCreateCoreAsync(session, requestedCount, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Soft delete: writes a new revision with IsDeleted and DeletedAt set, expecting the current
    /// one. Revision 5, for example, becomes record revision 6 with 5 expected. Items that are
    /// unsaved or locked by the plan are rejected, and the item is not re-validated.
    /// </summary>
    public async Task DeleteAsync(
        LocalAccountSession session,
        VaultItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(item);
        if (item.Revision < 1)
        {
            throw new InvalidOperationException("Nespremljena stavka se ne može obrisati.");
        }

        await EnsureCanAccessAsync(session, item.Id, cancellationToken).ConfigureAwait(false);
        var deletedAt = DateTimeOffset.UtcNow;
        var deletedItem = item with
        {
            Revision = item.Revision + 1,
            UpdatedAt = deletedAt,
            IsDeleted = true,
            DeletedAt = deletedAt
        };
        await SaveRecordAsync(session, deletedItem, item.Revision, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only a soft-deleted, saved item qualifies. It counts as a creation because it rejoins the
    /// live list, so the limit is checked before Validate. CreatedAt is kept, so the item returns
    /// to its original place in the creation-time ordering.
    /// </summary>
    public async Task<VaultItem> RestoreAsync(
        LocalAccountSession session,
        VaultItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsDeleted || item.Revision < 1)
        {
            throw new InvalidOperationException("Samo stavka iz kante može biti vraćena.");
        }

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureCanCreateCoreAsync(session, requestedCount: 1, cancellationToken).ConfigureAwait(false);
            Validate(item);
            var restoredItem = item with
            {
                Revision = item.Revision + 1,
                UpdatedAt = DateTimeOffset.UtcNow,
                IsDeleted = false,
                DeletedAt = null
            };
            await SaveRecordAsync(session, restoredItem, item.Revision, cancellationToken).ConfigureAwait(false);
            return restoredItem;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// The caller must hold the gate. Since LoadAsync returns live items only, deleted items don't
    /// count. The test currentCount &gt; 10 - requestedCount is the same as current + requested
    /// &gt; 10 without the addition: with 8 items, a request of 2 passes (8 &gt; 8 is false) and a
    /// request of 3 throws (8 &gt; 7).
    /// </summary>
    private async Task EnsureCanCreateCoreAsync(
        LocalAccountSession session,
        int requestedCount,
        CancellationToken cancellationToken)
    {
        if (await _entitlementProvider.HasUnlimitedItemsAsync(session, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var currentCount = (await LoadAsync(session, cancellationToken).ConfigureAwait(false)).Count;
        if (currentCount > 10 - requestedCount)
        {
            throw new VaultItemLimitExceededException(10, currentCount, requestedCount);
        }
    }

    /// <summary>
    /// Applies the same oldest-ten selection as GetAccessibleItemIdsAsync. SaveAsync calls it while
    /// holding the gate, avoiding the public method's separate entry checks.
    /// </summary>
    private async Task EnsureCanAccessCoreAsync(
        LocalAccountSession session,
        Guid itemId,
        CancellationToken cancellationToken)
    {
        if (await _entitlementProvider.HasUnlimitedItemsAsync(session, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var items = await LoadAsync(session, cancellationToken).ConfigureAwait(false);
        var accessibleIds = items
            .OrderBy(item => item.CreatedAt)
            .ThenBy(item => item.Id)
            .Take(10)
            .Select(item => item.Id)
            .ToHashSet();
        if (!accessibleIds.Contains(itemId))
        {
            throw new VaultItemLockedByPlanException(10);
        }
    }

    /// <summary>
    /// Only soft-deleted, saved items qualify. The item's revision is passed to the store, and no
    /// entitlement check is made here.
    /// </summary>
    public async Task PermanentlyDeleteAsync(
        LocalAccountSession session,
        VaultItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(item);
        if (!item.IsDeleted || item.Revision < 1)
        {
            throw new InvalidOperationException("Samo stavka iz kante može biti trajno obrisana.");
        }

        var vaultKey = session.CopyVaultKey();
        try
        {
            await _store.PermanentlyDeleteVaultRecordAsync(
                session.AccountId,
                vaultKey,
                item.Id,
                item.Revision,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// expectedRevision is what the store compares against, while the context and record carry the
    /// item's new revision. LoadByDeletionStateAsync therefore rebuilds this same context from the
    /// record. Both the plaintext JSON and the key copy are zeroed afterwards.
    /// </summary>
    private async Task SaveRecordAsync(
        LocalAccountSession session,
        VaultItem item,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        var plaintext = Serialize(item);
        try
        {
            // The type name comes from enum ToString, exactly as in CreateContext, so the two
            // contexts match.
            var context = new VaultRecordContext(session.AccountId, item.Id, item.Type.ToString(), item.Revision,
                RecordSchemaVersion);
            var payload = _keyProtector.ProtectRecord(vaultKey, plaintext, context);
            var record = new EncryptedVaultRecord
            {
                Id = item.Id,
                ItemType = item.Type,
                Revision = item.Revision,
                SchemaVersion = RecordSchemaVersion,
                UpdatedAt = item.UpdatedAt,
                IsDeleted = item.IsDeleted,
                Payload = payload
            };
            await _store.SaveVaultRecordAsync(session.AccountId, vaultKey, record, expectedRevision, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    private static VaultRecordContext CreateContext(Guid accountId, EncryptedVaultRecord record)
        => new(accountId, record.Id, record.ItemType.ToString(), record.Revision, record.SchemaVersion);

    /// <summary>
    /// Uses the runtime type, so subtype properties are written, not only those declared on
    /// VaultItem.
    /// </summary>
    private static byte[] Serialize(VaultItem item)
        => JsonSerializer.SerializeToUtf8Bytes(item, item.GetType(), JsonOptions);

    /// <summary>
    /// The property lookup is case-sensitive. Malformed JSON throws from Parse, which fails the
    /// whole load.
    /// </summary>
    private static bool IsLegacyTombstone(ReadOnlyMemory<byte> plaintext)
    {
        using var document = JsonDocument.Parse(plaintext);
        return !document.RootElement.TryGetProperty("title", out _);
    }

    /// <summary>
    /// SshKey and ApiCredential share SecretKeyItem, and any unlisted type throws. The caller then
    /// checks that the deserialized Type equals the record's type.
    /// </summary>
    private static VaultItem Deserialize(ReadOnlySpan<byte> plaintext, VaultItemType type)
        => type switch
        {
            VaultItemType.Login => Deserialize<LoginItem>(plaintext),
            VaultItemType.SoftwareLicense => Deserialize<SoftwareLicenseItem>(plaintext),
            VaultItemType.SecureNote => Deserialize<SecureNoteItem>(plaintext),
            VaultItemType.Identity => Deserialize<IdentityItem>(plaintext),
            VaultItemType.PaymentCard => Deserialize<PaymentCardItem>(plaintext),
            VaultItemType.BankAccount => Deserialize<BankAccountItem>(plaintext),
            VaultItemType.Server => Deserialize<ServerItem>(plaintext),
            VaultItemType.SshKey or VaultItemType.ApiCredential => Deserialize<SecretKeyItem>(plaintext),
            VaultItemType.Passkey => Deserialize<PasskeyItem>(plaintext),
            VaultItemType.Custom => Deserialize<CustomVaultItem>(plaintext),
            _ => throw new InvalidDataException("Nepoznat tip zapisa u trezoru.")
        };

    /// <summary>
    /// A JSON null literal becomes InvalidDataException; malformed JSON surfaces as the
    /// serializer's own exception.
    /// </summary>
    private static T Deserialize<T>(ReadOnlySpan<byte> plaintext) where T : VaultItem
        => JsonSerializer.Deserialize<T>(plaintext, JsonOptions)
            ?? throw new InvalidDataException("Šifrirani zapis je prazan ili neispravan.");

    /// <summary>
    /// Checks fields shared by all items, then type-specific required fields.
    /// </summary>
    private static void Validate(VaultItem item)
    {
        // Title length is measured after trimming, so a trimmed title must be 1 to 160 characters.
        if (item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.Title) || item.Title.Trim().Length > 160)
        {
            throw new ArgumentException("Naziv stavke je obavezan i može imati najviše 160 znakova.", nameof(item));
        }

        // The icon key allows only ASCII letters, digits and hyphens, at most 40 characters. An
        // empty string passes, because Any over no characters is false.
        if (item.IconKey is not null && (item.IconKey.Length > 40 || item.IconKey.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-')))
        {
            throw new ArgumentException("Odabrana ikona stavke nije ispravna.", nameof(item));
        }

        // Checked before bucket and category, so a bad icon is reported first.
        ValidateItemIcon(item.IconImageData, item.IconImageMediaType);

        if (item.BucketId == Guid.Empty || item.CategoryId == Guid.Empty)
        {
            throw new ArgumentException("Buket ili kategorija imaju neispravan identifikator.", nameof(item));
        }

        // Tags may not be null, and each tag is measured after trimming; whitespace-only tags are
        // rejected.
        if (item.Tags is null || item.Tags.Count > VaultItemEditorInputPolicy.MaximumTagCount || item.Tags.Any(tag =>
                string.IsNullOrWhiteSpace(tag) || tag.Trim().Length > VaultItemEditorInputPolicy.MaximumTagLength))
        {
            throw new ArgumentException("Stavka može imati najviše 32 oznake, a svaka najviše 40 znakova.", nameof(item));
        }

        ValidateAttachments(item.Attachments);

        // Types not listed, or items whose fields satisfy their case, fall through without error.
        switch (item)
        {
            // The password uses IsNullOrEmpty, so a whitespace-only password is accepted, while
            // the username must contain non-whitespace.
            case LoginItem login when string.IsNullOrWhiteSpace(login.Username) ||
                                      string.IsNullOrEmpty(login.Password):
                throw new ArgumentException("Korisničko ime i lozinka su obavezni.", nameof(item));
            case SoftwareLicenseItem license when string.IsNullOrWhiteSpace(license.ProductName) ||
                                                  string.IsNullOrWhiteSpace(license.LicenseKey):
                throw new ArgumentException("Naziv proizvoda i licencni ključ su obavezni.", nameof(item));
            case ServerItem server when string.IsNullOrWhiteSpace(server.Host):
                throw new ArgumentException("Adresa servera je obavezna.", nameof(item));
            case SecureNoteItem note when string.IsNullOrWhiteSpace(note.Content):
                throw new ArgumentException("Sadržaj bilješke je obavezan.", nameof(item));
            case SecretKeyItem key when string.IsNullOrWhiteSpace(key.Secret):
                throw new ArgumentException("Vrijednost sigurnog ključa je obavezna.", nameof(item));
            case IdentityItem identity when string.IsNullOrWhiteSpace(identity.FullName):
                throw new ArgumentException("Ime i prezime su obavezni.", nameof(item));
            case PaymentCardItem card when string.IsNullOrWhiteSpace(card.CardholderName) ||
                                           string.IsNullOrWhiteSpace(card.CardNumber):
                throw new ArgumentException("Vlasnik i broj kartice su obavezni.", nameof(item));
            case BankAccountItem account when string.IsNullOrWhiteSpace(account.AccountHolder):
                throw new ArgumentException("Vlasnik računa je obavezan.", nameof(item));
            case PasskeyItem passkey:
                Security.PasskeyCredentialService.Validate(passkey);
                break;
            case CustomVaultItem custom:
                ValidateCustomItem(custom);
                break;
        }
    }

    /// <summary>
    /// Both null means no custom icon. If exactly one is null, the icon is rejected.
    /// </summary>
    private static void ValidateItemIcon(byte[]? data, string? mediaType)
    {
        if (data is null && mediaType is null)
        {
            return;
        }

        if (data is null || data.Length == 0 || data.Length > VaultItemIconLimits.MaximumImageBytes || string.IsNullOrWhiteSpace(mediaType) ||
            mediaType.Length > 40)
        {
            throw new ArgumentException("Prilagođena ikona nije ispravna.", nameof(data));
        }

        // The image is decoded against the size limits. The detected media type must equal the
        // declared one, compared ignoring case.
        if (!Branding.RasterImageValidator.TryValidate(data, maxDimension: VaultItemIconLimits.MaximumDimension, maxPixels: VaultItemIconLimits.MaximumPixelCount,
                out var image) ||
            !string.Equals(image.MediaType, mediaType, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Prilagođena ikona mora biti podržana rasterska slika.", nameof(data));
        }
    }

    private static void ValidateAttachments(IReadOnlyList<VaultAttachment>? attachments)
    {
        // A null list is rejected, but an empty list is allowed.
        if (attachments is null || attachments.Count > VaultAttachmentLimits.MaximumCount)
        {
            throw new ArgumentException(
                "Stavka može imati najviše 10 privitaka.",
                nameof(attachments));
        }

        // Used to reject a repeated attachment id at its second occurrence.
        var ids = new HashSet<Guid>();
        // A long, so that summing many int lengths cannot overflow before the limit is compared.
        long totalBytes = 0;
        foreach (var attachment in attachments)
        {
            if (attachment is null || attachment.Id == Guid.Empty || !ids.Add(attachment.Id))
            {
                throw new ArgumentException("Privitci moraju imati jedinstvene identifikatore.",
                    nameof(attachments));
            }

            // Checks apply to the trimmed name; the stored attachment keeps its original value.
            var fileName = attachment.FileName?.Trim();
            // Rejects "." and "..", either slash, any name that Path.GetFileName would shorten,
            // and any character invalid in file names.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > VaultAttachmentLimits.MaximumFileNameLength ||
                fileName is "." or ".." ||
                fileName.IndexOfAny(['/', '\\']) >= 0 ||
                !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Naziv privitka nije ispravan.", nameof(attachments));
            }

            // Media type must be non-blank, within the length limit, and free of control
            // characters.
            if (string.IsNullOrWhiteSpace(attachment.MediaType) ||
                attachment.MediaType.Length > VaultAttachmentLimits.MaximumMediaTypeLength ||
                attachment.MediaType.Any(char.IsControl))
            {
                throw new ArgumentException("Vrsta sadržaja privitka nije ispravna.", nameof(attachments));
            }

            if (attachment.Content is null ||
                attachment.Content.Length > VaultAttachmentLimits.MaximumFileBytes)
            {
                throw new ArgumentException(
                    "Pojedinačni privitak može imati najviše 8 MiB.",
                    nameof(attachments));
            }

            // A running total, so the error is raised on the first attachment that pushes the sum
            // past the limit.
            totalBytes += attachment.Content.Length;
            if (totalBytes > VaultAttachmentLimits.MaximumTotalBytes)
            {
                throw new ArgumentException(
                    "Ukupna veličina privitaka može biti najviše 20 MiB.",
                    nameof(attachments));
            }

            // An unset CreatedAt is rejected. Up to one day after the current UTC time is allowed.
            if (attachment.CreatedAt == default ||
                attachment.CreatedAt > DateTimeOffset.UtcNow.AddDays(1))
            {
                throw new ArgumentException("Vrijeme kreiranja privitka nije ispravno.", nameof(attachments));
            }
        }
    }

    /// <summary>
    /// Fields are checked in order, and the first failure throws.
    /// </summary>
    private static void ValidateCustomItem(CustomVaultItem item)
    {
        if (item.Fields.Count is < 1 or > 50)
        {
            throw new ArgumentException("Prilagođena stavka mora imati između 1 i 50 polja.", nameof(item));
        }

        // Case-insensitive, so the labels "Pin" and "PIN" collide.
        var seenLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenIds = new HashSet<Guid>();
        foreach (var field in item.Fields)
        {
            var label = field.Label.Trim();
            if (field.Id == Guid.Empty || !seenIds.Add(field.Id))
            {
                throw new ArgumentException("Svako prilagođeno polje mora imati jedinstven identifikator.",
                    nameof(item));
            }

            // Labels are measured and compared after trimming.
            if (label.Length is < 1 or > 80 || !seenLabels.Add(label))
            {
                throw new ArgumentException(
                    "Nazivi prilagođenih polja moraju biti jedinstveni i imati najviše 80 znakova.", nameof(item));
            }

            // Rejects enum values with no named member, and values over 100,000 characters of any
            // field type.
            if (!Enum.IsDefined(field.FieldType) || field.Value.Length > 100_000)
            {
                throw new ArgumentException("Prilagođeno polje nije ispravno ili je preveliko.", nameof(item));
            }

            // An empty URL is allowed. Otherwise it must parse as an absolute URI with scheme http
            // or https, in any case.
            if (field.FieldType == CustomFieldType.Url && !string.IsNullOrWhiteSpace(field.Value) &&
                (!Uri.TryCreate(field.Value, UriKind.Absolute, out var uri) ||
                 (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))))
            {
                throw new ArgumentException("Polje „" + label + "“ mora sadržavati potpunu HTTP ili HTTPS adresu.",
                    nameof(item));
            }

            // The value must parse as a boolean, so an empty checkbox value is rejected, unlike
            // empty URL and date values.
            if (field.FieldType == CustomFieldType.Checkbox && !bool.TryParse(field.Value, out _))
            {
                throw new ArgumentException("Checkbox polje „" + label + "“ nema ispravnu vrijednost.", nameof(item));
            }

            // An empty date is allowed; any other value must match yyyy-MM-dd exactly.
            if (field.FieldType == CustomFieldType.Date && !string.IsNullOrWhiteSpace(field.Value) &&
                !DateOnly.TryParseExact(field.Value, "yyyy-MM-dd", out _))
            {
                throw new ArgumentException("Datumsko polje „" + label + "“ nema ispravnu vrijednost.", nameof(item));
            }
        }
    }
}
