/*
 * Pairs companion devices with this account and then exchanges encrypted vault items and
 * categories with them. Pairing is two steps: CreatePairingOfferAsync creates the sync identity if
 * needed and holds one short-lived offer in memory, and CompletePairingAsync accepts the client's
 * sealed hello, registers the device and returns a sealed reply carrying the vault key. Each later
 * SynchronizeAsync call must carry the next counter for that device; it applies newer revisions,
 * then returns a full encrypted snapshot. The device list and server key pair live in one state
 * blob encrypted with the vault key. A single semaphore serializes every state-changing call on an
 * instance.
 */
using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pritabex.Application.Sync;

public sealed class DeviceSyncService
{
    /// <summary>
    /// The free limit applies when the entitlement provider reports no unlimited items; the pro
    /// limit applies otherwise. Both count only devices that are not revoked.
    /// </summary>
    public const int FreeCompanionDeviceLimit = 1;
    public const int ProCompanionDeviceLimit = 5;
    /// <summary>
    /// Purpose string passed to the key protector on both protect and unprotect of the state blob,
    /// so the two calls must use the same value.
    /// </summary>
    private const string StatePurpose = "device-sync-state:v1";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every payload
    /// serialized here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Licensing.IVaultEntitlementProvider _entitlementProvider;
    private readonly Licensing.ICompanionLicenseGrantProvider? _companionLicenseGrantProvider;
    /// <summary>
    /// One permit, so the load, modify and save of the state blob in each public method never
    /// overlaps with another.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IDeviceSyncStore syncStore;
    private IVaultItemStore syncItemStore;
    private IVaultCategoryStore syncCategoryStore;
    private VaultKeyProtector keyProtector;
    /// <summary>
    /// Holds at most one pending offer; a new offer replaces the previous one, and a successful
    /// pairing or cancellation clears it.
    /// </summary>
    private PairingOffer? _activeOffer;

    public DeviceSyncService(
        IDeviceSyncStore syncStore,
        IVaultItemStore itemStore,
        IVaultCategoryStore categoryStore,
        VaultKeyProtector keyProtector,
        Licensing.IVaultEntitlementProvider? entitlementProvider = null,
        Licensing.ICompanionLicenseGrantProvider? companionLicenseGrantProvider = null)
    {
        this.syncStore = syncStore;
        syncItemStore = itemStore;
        syncCategoryStore = categoryStore;
        this.keyProtector = keyProtector;
        _entitlementProvider = entitlementProvider
            ?? new Licensing.UnlimitedVaultEntitlementProvider();
        _companionLicenseGrantProvider = companionLicenseGrantProvider;
    }

    /// <summary>
    /// Returns an empty array when no state exists yet, and never creates an identity. Revoked
    /// devices stay in the stored state but are filtered out here.
    /// </summary>
    public async Task<IReadOnlyList<PairedDevice>> GetDevicesAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateAsync(session, false, cancellationToken)
                .ConfigureAwait(false);
            return state?.Devices
                .Where(device => !device.IsRevoked)
                .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? Array.Empty<PairedDevice>();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Host and port are only range-checked, not resolved: a blank host, one over 255 characters,
    /// or a port outside 1 to 65535 is rejected before the gate is taken.
    /// </summary>
    public async Task<PairingOffer> CreatePairingOfferAsync(
        LocalAccountSession session,
        string host,
        int port,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (string.IsNullOrWhiteSpace(host)
            || host.Length > 255
            || port is < 1 or > 65535)
        {
            throw new ArgumentException("Lokalna mrežna adresa nije ispravna.");
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Passing true creates and saves a fresh server key pair on first use, so this is the
            // only call that can bring the sync identity into existence.
            var state = await LoadStateAsync(session, true, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("Sync identitet nije kreiran.");
            // The offer carries the server public key, a random secret and a two-minute expiry;
            // the client needs all of them to derive the same pairing key.
            _activeOffer = new()
            {
                OfferId = Guid.NewGuid(),
                Host = host,
                Port = port,
                ServerPublicKey = state.ServerPublicKey,
                Secret = Convert.ToBase64String(
                    RandomNumberGenerator.GetBytes(DeviceSyncCryptography.SecretSizeBytes)),
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2)
            };
            return _activeOffer;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Order matters: the offer is checked for expiry and identity before any state is read, and
    /// only a successful save clears it, so a failed attempt with a valid offer can be retried
    /// until it expires.
    /// </summary>
    public async Task<PairingCompletion> CompletePairingAsync(
        LocalAccountSession session,
        PairingClientHello hello,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var offer = _activeOffer
                ?? throw new InvalidOperationException("Nema aktivnog pairing koda.");
            // An expired offer is discarded here, so a later call reports no active offer instead
            // of a timeout.
            if (offer.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _activeOffer = null;
                throw new TimeoutException("Pairing kod je istekao.");
            }
            // A mismatched offer id leaves the offer in place.
            if (hello.OfferId != offer.OfferId)
            {
                throw new UnauthorizedAccessException("Pairing kod se ne podudara.");
            }
            var state = await LoadStateAsync(session, false, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("Sync identitet nije pronađen.");
            // Devices are matched by exact public key, including revoked ones, so a client
            // re-pairing with the same key updates its record and keeps its id and counter.
            var existing = state.Devices.FirstOrDefault(device =>
                string.Equals(device.PublicKey, hello.ClientPublicKey, StringComparison.Ordinal));
            var hasPaidAccess = await _entitlementProvider
                .HasUnlimitedItemsAsync(session, cancellationToken).ConfigureAwait(false);
            var companionLimit = hasPaidAccess ? ProCompanionDeviceLimit : FreeCompanionDeviceLimit;
            var activeDevices = state.Devices.Count(device => !device.IsRevoked);
            // The limit applies only to keys not yet on record. Example: on the free limit of 1
            // with one active device, a new key is rejected, while a key already stored is
            // re-activated in place.
            if (existing is null && activeDevices >= companionLimit)
            {
                throw new InvalidOperationException(
                    "Dostignut je dozvoljeni broj povezanih uređaja. Opozovi neaktivni " +
                    "uređaj ili nadogradi licencu.");
            }
            // The pairing key mixes the server private key, the client public key, the offer
            // secret and the offer id, so the hello decrypts only with the data from this offer.
            var pairingKey = DeviceSyncCryptography.DerivePairingKey(
                state.ServerPrivateKey, hello.ClientPublicKey, offer.Secret, offer.OfferId);
            // Decryption uses the request associated data for this offer and client key; a null
            // JSON result is treated as an empty packet.
            var clientPayload = JsonSerializer.Deserialize<PairingClientPayload>(
                DeviceSyncCryptography.Unprotect(
                    pairingKey,
                    hello.Payload,
                    PairRequestAad(offer.OfferId, hello.ClientPublicKey)),
                JsonOptions) ?? throw new InvalidDataException("Uparivaleaetni paket je prazan.");
            // Name and platform are validated after decryption, so bad values fail the whole
            // pairing before anything is saved.
            var name = NormalizeDeviceName(clientPayload.DeviceName);
            var platform = NormalizePlatform(clientPayload.Platform);
            var device = existing ?? new PairedDevice
            {
                Id = Guid.NewGuid(),
                Name = name,
                Platform = platform,
                PublicKey = hello.ClientPublicKey,
                PairedAt = DateTimeOffset.UtcNow
            };
            // The stored record always takes the name and platform from this hello, gets a fresh
            // last-seen time and is marked active again.
            device = device with
            {
                Name = name,
                Platform = platform,
                LastSeenAt = DateTimeOffset.UtcNow,
                IsRevoked = false
            };
            Licensing.CompanionLicenseGrant? licenseGrant = null;
            // Only a client that asked for it gets a grant; without a grant provider it is null.
            if (clientPayload.RequestCompanionLicense && _companionLicenseGrantProvider is not null)
            {
                licenseGrant = await _companionLicenseGrantProvider
                    .CreateCompanionGrantAsync(session, device.Platform, cancellationToken).ConfigureAwait(false);
            }
            // The vault key copy is sent to the client base64-encoded inside the sealed reply;
            // both the copy and the serialized reply are wiped in the finally block whether
            // sealing succeeds or not.
            var vaultKey = session.CopyVaultKey();
            byte[]? reply = null;
            PairingCompletion completion;
            try
            {
                // NextSyncCounter tells the client which counter its first sync must use; a
                // re-paired device continues from its stored counter.
                reply = JsonSerializer.SerializeToUtf8Bytes(new PairingServerPayload
                {
                    AccountId = session.AccountId,
                    ServerDeviceId = state.ServerDeviceId,
                    DeviceId = device.Id,
                    VaultKey = Convert.ToBase64String(vaultKey),
                    ServerPublicKey = state.ServerPublicKey,
                    NextSyncCounter = device.LastCounter + 1,
                    CompanionLicenseGrant = licenseGrant
                }, JsonOptions);
                // The reply is sealed with the pairing key and bound to this offer and device.
                completion = new PairingCompletion(device, DeviceSyncCryptography.Protect(
                    pairingKey, reply, PairResponseAad(offer.OfferId, device.Id)));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(vaultKey);
                if (reply is not null) CryptographicOperations.ZeroMemory(reply);
            }
            // Any earlier record with the same id is replaced and the updated one is appended, so
            // device order in the state follows the last change.
            var devices = state.Devices
                .Where(candidate => candidate.Id != device.Id)
                .Append(device)
                .ToArray();
            await SaveStateAsync(session, state with { Devices = devices }, cancellationToken)
                .ConfigureAwait(false);
            // The offer is cleared only after the state is saved, so each offer yields at most one
            // successful pairing.
            _activeOffer = null;
            return completion;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void CancelActivePairingOffer()
    {
        // Clears the pending offer without taking the gate.
        Interlocked.Exchange(ref _activeOffer, null);
    }

    /// <summary>
    /// Steps run in a fixed order: find the active device, check the counter, decrypt, apply items,
    /// then categories, build a snapshot, encrypt, and only then save the new counter. If any step
    /// throws, the counter stays unchanged and the same counter is still expected next time.
    /// </summary>
    public async Task<DeviceSyncCompletion> SynchronizeAsync(
        LocalAccountSession session,
        DeviceSyncRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateAsync(session, false, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Sync identitet nije pronađen.");
            var device = state.Devices.FirstOrDefault(candidate =>
                candidate.Id == request.DeviceId && !candidate.IsRevoked)
                ?? throw new UnauthorizedAccessException("Uređaj nije uparen ili je opozvan.");
            // Each request must be exactly one past the last accepted counter. Example:
            // LastCounter 4 means only counter 5 is accepted; a repeated 4 or a skipped 6 throws.
            // The checked addition throws on overflow at the long maximum.
            if (request.Counter != checked(device.LastCounter + 1))
            {
                throw new InvalidOperationException(
                    "Sync zahtjev je ponovljen ili nije poslan očekivanim redoslijedom.");
            }
            // The sync key depends on the counter as well as on both device keys, so every request
            // and response uses its own key, which is wiped in the finally block.
            var syncKey = DeviceSyncCryptography.DeriveSyncKey(state.ServerPrivateKey,
                device.PublicKey, device.Id, request.Counter);
            byte[]? plaintext = null;
            try
            {
                plaintext = DeviceSyncCryptography.Unprotect(
                    syncKey,
                    request.Payload,
                    SyncRequestAad(device.Id, request.Counter));
                var batch = JsonSerializer.Deserialize<DeviceSyncBatch>(plaintext, JsonOptions)
                    ?? throw new InvalidDataException("Sync paket je prazan.");
                // Oversized batches are rejected before anything is written: more than 10,000
                // items or 2,000 categories fails the whole request.
                if (batch.Items.Count > 10_000 || batch.Categories.Count > 2_000)
                {
                    throw new InvalidDataException("Sync paket sadrži previše zapisa.");
                }
                // Items are applied before categories; if categories fail afterward, the applied
                // items stay saved while the device counter does not advance.
                var appliedItems = await ApplyItemsAsync(session, batch.Items, cancellationToken)
                    .ConfigureAwait(false);
                var appliedCategories = await ApplyCategoriesAsync(
                    session,
                    batch.Categories,
                    cancellationToken).ConfigureAwait(false);
                // The snapshot is read after both applies, so the reply contains the device's own
                // changes next to every other stored record.
                var snapshot = new DeviceSyncBatch
                {
                    Items = await LoadAllItemsAsync(session, cancellationToken).ConfigureAwait(false),
                    Categories = await LoadAllCategoriesAsync(session, cancellationToken)
                        .ConfigureAwait(false)
                };
                // Echoing the counter lets the client match the reply to its request; the applied
                // counts report how many incoming records were newer.
                var response = new DeviceSyncResponsePayload
                {
                    Counter = request.Counter,
                    SynchronizedAt = DateTimeOffset.UtcNow,
                    Snapshot = snapshot,
                    AppliedItems = appliedItems,
                    AppliedCategories = appliedCategories
                };
                var responsePlaintext = JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions);
                try
                {
                    // The response uses the same per-counter key but the response associated data,
                    // so it is sealed for this device and counter in the reply direction.
                    var encrypted = DeviceSyncCryptography.Protect(
                        syncKey,
                        responsePlaintext,
                        SyncResponseAad(device.Id, request.Counter));
                    // The counter advances only here, after the reply has been encrypted.
                    var updatedDevice = device with
                    {
                        LastCounter = request.Counter,
                        LastSeenAt = DateTimeOffset.UtcNow
                    };
                    await SaveStateAsync(
                        session,
                        state with
                        {
                            Devices = state.Devices
                                .Where(candidate => candidate.Id != device.Id)
                                .Append(updatedDevice)
                                .ToArray()
                        },
                        cancellationToken).ConfigureAwait(false);
                    return new DeviceSyncCompletion(encrypted, appliedItems, appliedCategories);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(responsePlaintext);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(syncKey);
                if (plaintext is not null)
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rejects an empty id before taking the gate. Revocation keeps the record and its public key
    /// in the state, marked revoked, so it stops counting toward the limit and fails sync lookups;
    /// revoking an already revoked device just rewrites it.
    /// </summary>
    public async Task RevokeDeviceAsync(
        LocalAccountSession session,
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("Uređaj nije ispravan.", nameof(deviceId));
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadStateAsync(session, false, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("Nema uparenih uređaja.");
            var device = state.Devices.FirstOrDefault(candidate => candidate.Id == deviceId)
                ?? throw new InvalidOperationException("Uređaj nije pronađen.");
            await SaveStateAsync(session, state with
            {
                Devices = state.Devices
                    .Where(candidate => candidate.Id != deviceId)
                    .Append(device with { IsRevoked = true })
                    .ToArray()
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds the associated data for pairing and sync messages. Each form has its own label and
    /// carries the offer id, device id or counter, so a message made for one direction, offer,
    /// device or step gives a different string than any other. Being public and static, the same
    /// strings can be built on the client side.
    /// </summary>
    public static string PairRequestAad(Guid offerId, string clientPublicKey) =>
        $"PRITABEX-PAIR-REQUEST-V1|{offerId:D}|{clientPublicKey}";

    public static string PairResponseAad(Guid offerId, Guid deviceId) =>
        $"PRITABEX-PAIR-RESPONSE-V1|{offerId:D}|{deviceId:D}";

    public static string SyncRequestAad(Guid deviceId, long counter) =>
        $"PRITABEX-SYNC-REQUEST-V1|{deviceId:D}|{counter}";

    public static string SyncResponseAad(Guid deviceId, long counter) =>
        $"PRITABEX-SYNC-RESPONSE-V1|{deviceId:D}|{counter}";

    /// <summary>
    /// Decrypts and checks the stored state, or returns null when nothing is stored and creation is
    /// not requested. A newly created identity is saved at once with the same vault key copy before
    /// it is returned. A loaded state must have version 1, a non-empty server device id and a valid
    /// P-256 public key, or it is rejected as unsupported. The vault key copy and the decrypted
    /// bytes are wiped on every path.
    /// </summary>
    private async Task<DeviceSyncState?> LoadStateAsync(
        LocalAccountSession session,
        bool createIfMissing,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        byte[]? plaintext = null;
        try
        {
            var payload = await syncStore
                .LoadDeviceSyncStateAsync(session.AccountId, vaultKey, cancellationToken)
                .ConfigureAwait(false);
            if (payload is null)
            {
                if (!createIfMissing) return null;
                var identity = DeviceSyncCryptography.CreateIdentity();
                var state = new DeviceSyncState
                {
                    ServerDeviceId = Guid.NewGuid(),
                    ServerPrivateKey = identity.PrivateKey,
                    ServerPublicKey = identity.PublicKey
                };
                await SaveStateWithKeyAsync(session.AccountId, vaultKey, state, cancellationToken)
                    .ConfigureAwait(false);
                return state;
            }
            plaintext = keyProtector.UnprotectVaultPayload(
                vaultKey, payload, session.AccountId, StatePurpose);
            var value = JsonSerializer.Deserialize<DeviceSyncState>(plaintext, JsonOptions)
                ?? throw new InvalidDataException("Šifrirano sync stanje je prazno.");
            if (value.Version != 1 || value.ServerDeviceId == Guid.Empty)
                throw new InvalidDataException("Verzija sync stanja nije podržana.");
            ValidatePublicKey(value.ServerPublicKey);
            return value;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// Wrapper that takes its own vault key copy and wipes it after the save.
    /// </summary>
    private async Task SaveStateAsync(
        LocalAccountSession session,
        DeviceSyncState state,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        try
        {
            await SaveStateWithKeyAsync(session.AccountId, vaultKey, state, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Serializes the state, encrypts it under the account id and state purpose, and hands it to
    /// the store; the unencrypted JSON is wiped even if encryption or saving throws.
    /// </summary>
    private async Task SaveStateWithKeyAsync(
        Guid accountId,
        byte[] vaultKey,
        DeviceSyncState state,
        CancellationToken cancellationToken)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        try
        {
            var payload = keyProtector.ProtectVaultPayload(
                vaultKey, plaintext, accountId, StatePurpose);
            await syncStore
                .SaveDeviceSyncStateAsync(accountId, vaultKey, payload, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Returns how many incoming items were newer than local copies and were saved. All checks,
    /// including payload decryption and the item limit, run before the first write, so a rejected
    /// batch writes no items.
    /// </summary>
    private async Task<int> ApplyItemsAsync(
        LocalAccountSession session,
        IReadOnlyList<EncryptedVaultRecord> incoming,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        try
        {
            var local = await syncItemStore
                .LoadVaultRecordsAsync(session.AccountId, vaultKey, true, cancellationToken)
                .ConfigureAwait(false);
            // Building the dictionary throws if the store returns two records with the same id.
            var localById = local.ToDictionary(record => record.Id);
            var candidates = new List<(EncryptedVaultRecord Record, long ExpectedRevision)>();
            foreach (var record in incoming)
            {
                // Unknown items start at revision 0, so a new item must arrive as revision 1.
                var expected = localById.TryGetValue(record.Id, out var existing)
                    ? existing.Revision
                    : 0;
                // Each item must be exactly one revision ahead. Example: local revision 3 skips
                // incoming 3 or lower, accepts 4 with expected revision 3, and rejects 6 as a
                // missing earlier revision.
                if (record.Revision <= expected)
                {
                    continue;
                }
                if (record.Revision != expected + 1)
                {
                    throw new InvalidOperationException(
                        $"Nedostaje prethodna revizija stavke {record.Id:D}.");
                }
                // Checks that the encrypted content matches the outer id, revision and deleted
                // flag before the record is accepted.
                ValidateRecordPayload(session.AccountId, vaultKey, record);
                candidates.Add((record, expected));
            }
            if (!await _entitlementProvider
                .HasUnlimitedItemsAsync(session, cancellationToken).ConfigureAwait(false))
            {
                // Counts how many items would be active after the batch: a new active item adds
                // one, a deletion of an active item subtracts one, and an update that leaves the
                // state unchanged adds nothing.
                var currentActive = localById.Values.Count(record => !record.IsDeleted);
                var finalActive = currentActive;
                foreach (var (candidate, _) in candidates)
                {
                    var wasActive = localById.TryGetValue(candidate.Id, out var existing)
                        && !existing.IsDeleted;
                    var isActive = !candidate.IsDeleted;
                    finalActive += (isActive ? 1 : 0) - (wasActive ? 1 : 0);
                }
                var limit = 10;
                // The baseline is the larger of the current count and 10, so an account already
                // over the limit may keep its count but not grow it. Example: 12 active plus one
                // new gives 13 over 12 and throws with 10, 12 and 1; 8 active plus 3 new gives 11
                // over 10 and also throws.
                var allowedBaseline = Math.Max(currentActive, limit);
                if (finalActive > allowedBaseline)
                {
                    throw new VaultItemLimitExceededException(
                        limit,
                        currentActive,
                        finalActive - currentActive);
                }
            }
            foreach (var (candidate, expected) in candidates)
            {
                // The expected revision is passed to the store so it can compare against the
                // stored revision at write time.
                await syncItemStore.SaveVaultRecordAsync(
                        session.AccountId,
                        vaultKey,
                        candidate,
                        expected,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            return candidates.Count;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Follows the same revision rules as items, with no count limit. Every accepted category must
    /// decrypt under its own id and revision; the inner id must match the outer id, and the inner
    /// revision must match too unless the category is deleted. The decrypted bytes are wiped after
    /// each check, and all checks finish before the first write.
    /// </summary>
    private async Task<int> ApplyCategoriesAsync(
        LocalAccountSession session,
        IReadOnlyList<EncryptedVaultCategoryRecord> incoming,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        try
        {
            var local = await syncCategoryStore
                .LoadVaultCategoriesAsync(session.AccountId, vaultKey, true, cancellationToken)
                .ConfigureAwait(false);
            var localById = local.ToDictionary(record => record.Id);
            var candidates = new List<(EncryptedVaultCategoryRecord Record, long ExpectedRevision)>();
            foreach (var record in incoming)
            {
                var expected = localById.TryGetValue(record.Id, out var existing)
                    ? existing.Revision : 0;
                if (record.Revision <= expected) continue;
                if (record.Revision != expected + 1)
                    throw new InvalidOperationException(
                        $"Nedostaje prethodna revizija kategorije {record.Id:D}.");
                var plaintext = keyProtector.UnprotectRecord(
                    vaultKey, record.Payload,
                    new VaultRecordContext(
                        session.AccountId, record.Id, "Category",
                        record.Revision, record.SchemaVersion));
                try
                {
                    using var document = JsonDocument.Parse(plaintext);
                    if (!document.RootElement.TryGetProperty("id", out var id) ||
                        !Guid.TryParse(id.GetString(), out var categoryId) ||
                        categoryId != record.Id ||
                        (!record.IsDeleted && (
                            !document.RootElement.TryGetProperty("revision", out var revision) ||
                            revision.GetInt64() != record.Revision)))
                        throw new InvalidDataException(
                            "Sync kategorija nema usklađene šifrirane metapodatke.");
                }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
                candidates.Add((record, expected));
            }
            foreach (var (record, expected) in candidates)
                await syncCategoryStore.SaveVaultCategoryAsync(
                    session.AccountId, vaultKey, record, expected, cancellationToken)
                    .ConfigureAwait(false);
            return candidates.Count;
        }
        finally { CryptographicOperations.ZeroMemory(vaultKey); }
    }

    /// <summary>
    /// Both loaders take their own vault key copy and wipe it once the store call returns or
    /// throws.
    /// </summary>
    private async Task<IReadOnlyList<EncryptedVaultRecord>> LoadAllItemsAsync(
        LocalAccountSession session, CancellationToken cancellationToken)
    {
        var key = session.CopyVaultKey();
        try
        {
            return await syncItemStore.LoadVaultRecordsAsync(
                    session.AccountId, key, true, cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private async Task<IReadOnlyList<EncryptedVaultCategoryRecord>> LoadAllCategoriesAsync(
        LocalAccountSession session, CancellationToken cancellationToken)
    {
        var key = session.CopyVaultKey();
        try
        {
            return await syncCategoryStore.LoadVaultCategoriesAsync(
                    session.AccountId, key, true, cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Decrypts the item under its account, id, type, revision and schema version, then requires
    /// the inner JSON id, revision and deleted flag to equal the outer record. A missing property
    /// or a wrong value throws, and the plaintext is wiped either way.
    /// </summary>
    private void ValidateRecordPayload(
        Guid accountId,
        byte[] vaultKey,
        EncryptedVaultRecord record)
    {
        var plaintext = keyProtector.UnprotectRecord(
            vaultKey,
            record.Payload,
            new VaultRecordContext(accountId, record.Id, record.ItemType.ToString(),
                record.Revision, record.SchemaVersion));
        try
        {
            using var document = JsonDocument.Parse(plaintext);
            if (!document.RootElement.TryGetProperty("id", out var encryptedId) ||
                !Guid.TryParse(encryptedId.GetString(), out var innerId) ||
                innerId != record.Id ||
                !document.RootElement.TryGetProperty("revision", out var encryptedRevision) ||
                encryptedRevision.GetInt64() != record.Revision ||
                !document.RootElement.TryGetProperty("isDeleted", out var encryptedDeleted) ||
                encryptedDeleted.GetBoolean() != record.IsDeleted)
            {
                throw new InvalidDataException("Sync stavka nema usklađene šifrirane metapodatke.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Trims the name and requires 1 to 80 characters with no control characters. Example: "  Phone
    /// " becomes "Phone", while null or only spaces becomes empty and throws.
    /// </summary>
    private static string NormalizeDeviceName(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 or > 80 || normalized.Any(char.IsControl))
            throw new InvalidDataException("Naziv uređaja nije ispravan.");
        return normalized;
    }

    /// <summary>
    /// Uses the same rules as the device name, but with a 40-character maximum.
    /// </summary>
    private static string NormalizePlatform(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 or > 40 || normalized.Any(char.IsControl))
            throw new InvalidDataException("Platforma uređaja nije ispravna.");
        return normalized;
    }

    /// <summary>
    /// Accepts only SubjectPublicKeyInfo bytes that are read in full and give a 256-bit key;
    /// trailing bytes or another size throw. Invalid base64 throws a FormatException before the key
    /// is imported.
    /// </summary>
    private static void ValidatePublicKey(string publicKey)
    {
        var raw = Convert.FromBase64String(publicKey);
        try
        {
            using var key = ECDiffieHellman.Create();
            key.ImportSubjectPublicKeyInfo(raw, out var read);
            if (read != raw.Length || key.KeySize != 256)
                throw new CryptographicException(
                    "Uređaj mora koristiti P-256 ključ.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }
}
