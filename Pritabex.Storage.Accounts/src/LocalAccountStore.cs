/*
 * Keeps one local account on disk under a single data directory: a JSON account document, an
 * encrypted vault database beside it, and a Windows Hello binding file. Document and binding
 * writes go through WriteAtomically, which holds _fileLock and replaces the file by rename, while
 * every database call is forwarded to EncryptedVaultDatabase on the thread pool with the caller's
 * vault key. Registration writes the document first and then runs EnsureVault, which builds or
 * validates the database and moves any profile out of the document into it. Backups pair the raw
 * document bytes with the checkpointed database file, and a restore validates a staged copy before
 * swapping it in and rewriting the document.
 */
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Backups;
using Pritabex.Application.Browser;
using Pritabex.Application.Licensing;
using Pritabex.Application.Sync;
using Pritabex.Application.Vaults;
using Pritabex.Security;

namespace Pritabex.Storage.Accounts;

/// <summary>
/// The one store every service is handed. The account document is a JSON file beside the
/// encrypted vault database; the Windows Hello binding is a third file. Database work runs on the
/// thread pool because EncryptedVaultDatabase is synchronous.
/// </summary>
public sealed class LocalAccountStore :
    ILocalAccountStore,
    IVaultItemStore,
    IVaultCategoryStore,
    IVaultBackupStore,
    ILicenseStateStore,
    IDeviceSyncStore,
    ILoginUsageStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options read and
    /// write the document, so a file this store wrote, or a snapshot's bootstrap bytes, parse back
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _dataDirectory;
    private readonly string _accountPath;
    private readonly string _databasePath;
    private readonly string _windowsHelloPath;
    /// <summary>
    /// Serializes, within this instance, every document and binding write and the database swap in
    /// a restore; a lock object does not reach other instances or processes.
    /// </summary>
    private readonly object _fileLock = new();

    public LocalAccountStore(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // The path is made absolute once, so the three file paths below stay fixed even if the
        // working directory changes later.
        _dataDirectory = Path.GetFullPath(dataDirectory);
        _accountPath = Path.Combine(_dataDirectory, "account.json");
        _databasePath = Path.Combine(_dataDirectory, "vault.db");
        _windowsHelloPath = Path.Combine(_dataDirectory, "windows-hello.bin");
    }

    public Task<bool> ExistsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the document file is checked, not the vault database, so an account whose vault
        // creation was interrupted still counts as existing.
        return Task.FromResult(File.Exists(_accountPath));
    }

    /// <summary>
    /// A missing document throws InvalidOperationException, while unreadable or null JSON surfaces
    /// as InvalidDataException from DeserializeDocument, so callers can tell an unregistered
    /// account from a damaged one.
    /// </summary>
    public Task<LocalAccountDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (!File.Exists(_accountPath))
            {
                throw new InvalidOperationException("Lokalni račun nije kreiran.");
            }

            return DeserializeDocument(File.ReadAllBytes(_accountPath));
        }, cancellationToken);
    }

    public Task SaveAsync(LocalAccountDocument account, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Replaces the whole document atomically and, unlike CreateAsync, does not check whether
        // an account already exists.
        return Task.Run(() => WriteDocument(account), cancellationToken);
    }

    public Task CreateAsync(
        LocalAccountDocument account,
        ReadOnlyMemory<byte> vaultKey,
        UserPreferences preferences,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        return Task.Run(() =>
        {
            // Refusing here keeps a second registration from overwriting an existing account
            // document.
            if (File.Exists(_accountPath))
            {
                throw new InvalidOperationException("Lokalni račun već postoji.");
            }

            // The document, still carrying the profile, is written before the vault exists. A crash
            // in between leaves an account whose next unlock creates the vault from that profile.
            WriteDocument(account);
            try
            {
                // EnsureVault may rewrite the document a second time, without the profile, once
                // the vault holds it.
                EnsureVault(account, vaultKey.Span, preferences);
            }
            catch
            {
                // The caller wipes the key and never shows the recovery code, so the half-made
                // account goes too and registration can be tried again.
                File.Delete(_accountPath);
                // A bare throw rethrows the original exception with its stack trace after the
                // document is removed.
                throw;
            }
        }, cancellationToken);
    }

    public Task EnsureVaultAsync(
        LocalAccountDocument account,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Default preferences matter only when the database is missing and EnsureVault has to
        // create it from the document's profile; an existing vault's stored preferences are not
        // touched.
        return Task.Run(() => EnsureVault(account, vaultKey.Span, new UserPreferences()), cancellationToken);
    }

    /// <summary>
    /// These members take ReadOnlyMemory rather than a span because a span cannot be captured by
    /// the Task.Run lambda; the span is taken on the pool thread, so the caller must keep the key
    /// bytes intact until the returned task completes.
    /// </summary>
    public Task<ProtectedPayload> LoadProfileAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadProfile(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task SaveProfileAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload profile, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveProfile(_databasePath, accountId, vaultKey.Span, profile), cancellationToken);

    // No stored settings means two-factor is off; LocalAccountService reads null that way.
    public Task<ProtectedPayload> LoadTwoFactorAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadTwoFactor(_databasePath, accountId, vaultKey.Span)!, cancellationToken);

    public Task SaveTwoFactorAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload settings, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveTwoFactor(_databasePath, accountId, vaultKey.Span, settings), cancellationToken);

    public Task DeleteTwoFactorAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.DeleteTwoFactor(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task<UserPreferences> LoadPreferencesAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadPreferences(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task SavePreferencesAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, UserPreferences preferences, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SavePreferences(_databasePath, accountId, vaultKey.Span, preferences), cancellationToken);

    /// <summary>
    /// A missing binding file yields null rather than an exception.
    /// </summary>
    public Task<WindowsHelloBinding?> LoadWindowsHelloBindingAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => File.Exists(_windowsHelloPath) ? WindowsHelloBindingSerializer.Read(_windowsHelloPath) : null, cancellationToken);

    public Task SaveWindowsHelloBindingAsync(WindowsHelloBinding binding, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // The binding goes through the same lock and temp-file rename as the document, so a reader
        // never sees a half-written file from this store.
        return Task.Run(() => WriteAtomically(_windowsHelloPath, stream => WindowsHelloBindingSerializer.Write(stream, binding)), cancellationToken);
    }

    /// <summary>
    /// File.Delete does not fail when the binding file itself is absent, so removing a binding that
    /// was never saved completes normally.
    /// </summary>
    public Task DeleteWindowsHelloBindingAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => File.Delete(_windowsHelloPath), cancellationToken);

    /// <summary>
    /// The store adds no filtering, revision or key logic of its own for vault records and
    /// categories; includeDeleted and expectedRevision are forwarded as given.
    /// </summary>
    public Task<IReadOnlyList<EncryptedVaultRecord>> LoadVaultRecordsAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, bool includeDeleted = false, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadVaultRecords(_databasePath, accountId, vaultKey.Span, includeDeleted), cancellationToken);

    public Task SaveVaultRecordAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, EncryptedVaultRecord record, long expectedRevision, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveVaultRecord(_databasePath, accountId, vaultKey.Span, record, expectedRevision), cancellationToken);

    public Task PermanentlyDeleteVaultRecordAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, Guid recordId, long expectedRevision, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.PermanentlyDeleteVaultRecord(_databasePath, accountId, vaultKey.Span, recordId, expectedRevision), cancellationToken);

    public Task<IReadOnlyList<EncryptedVaultCategoryRecord>> LoadVaultCategoriesAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, bool includeDeleted = false, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadVaultCategories(_databasePath, accountId, vaultKey.Span, includeDeleted), cancellationToken);

    public Task SaveVaultCategoryAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, EncryptedVaultCategoryRecord record, long expectedRevision, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveVaultCategory(_databasePath, accountId, vaultKey.Span, record, expectedRevision), cancellationToken);

    /// <summary>
    /// The nullable result type lets EncryptedVaultDatabase report that nothing is stored; the
    /// store passes null through unchanged.
    /// </summary>
    public Task<ProtectedPayload?> LoadLicenseStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadLicenseState(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task SaveLicenseStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveLicenseState(_databasePath, accountId, vaultKey.Span, state), cancellationToken);

    public Task<ProtectedPayload?> LoadDeviceSyncStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadDeviceSyncState(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task SaveDeviceSyncStateAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveDeviceSyncState(_databasePath, accountId, vaultKey.Span, state), cancellationToken);

    public Task<ProtectedPayload?> LoadLoginUsageAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.LoadLoginUsage(_databasePath, accountId, vaultKey.Span), cancellationToken);

    public Task SaveLoginUsageAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, ProtectedPayload state, CancellationToken cancellationToken = default)
        => Task.Run(() => EncryptedVaultDatabase.SaveLoginUsage(_databasePath, accountId, vaultKey.Span, state), cancellationToken);

    public Task<PortableBackupSnapshot> CreateBackupSnapshotAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // The document bytes are kept exactly as on disk, so the snapshot restores the same
            // JSON; they are also parsed here to check which account they belong to.
            var bootstrap = File.ReadAllBytes(_accountPath);
            if (DeserializeDocument(bootstrap).AccountId != accountId)
            {
                // A request for an account other than the one stored here is refused before the
                // database is touched.
                throw new InvalidOperationException("Trezor nije otključan za ovaj račun.");
            }

            // After the checkpoint the main file alone holds every committed change.
            EncryptedVaultDatabase.PrepareBackup(_databasePath, accountId, vaultKey.Span);
            byte[] database;
            // FileShare.ReadWrite lets this read open the file while other handles have it open
            // for writing; a stricter share mode would make the open fail.
            using (var stream = new FileStream(_databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                database = new byte[stream.Length];
                // The buffer is sized from the length at open; ReadExactly throws
                // EndOfStreamException if fewer bytes arrive.
                stream.ReadExactly(database);
            }

            return new PortableBackupSnapshot(accountId, DateTimeOffset.UtcNow, bootstrap, database);
        }, cancellationToken);
    }

    public LocalAccountDocument ReadAccountDocument(PortableBackupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The bootstrap document and the snapshot's own AccountId must agree, so a snapshot whose
        // fields come from two accounts is rejected; bad JSON throws InvalidDataException as well.
        var document = DeserializeDocument(snapshot.BootstrapBytes.Span);
        if (document.AccountId != snapshot.AccountId)
        {
            throw new InvalidDataException("PRITABEX backup ne pripada ovom računu.");
        }

        return document;
    }

    public Task RestoreBackupSnapshotAsync(PortableBackupSnapshot snapshot, ReadOnlyMemory<byte> vaultKey, bool replaceExisting, CancellationToken cancellationToken = default)
    {
        // The snapshot is read before Task.Run, so a damaged or mismatched snapshot throws from
        // this call itself rather than from the returned task.
        var document = ReadAccountDocument(snapshot);
        return Task.Run(() =>
        {
            // With replaceExisting false, a restore only proceeds when no account document is
            // present.
            if (!replaceExisting && File.Exists(_accountPath))
            {
                throw new InvalidOperationException("Lokalni račun već postoji.");
            }

            // The copy is opened with the key before it replaces anything, so a backup the key
            // cannot read leaves the current vault untouched.
            Directory.CreateDirectory(_dataDirectory);
            // The copy is staged beside the live database under its own name; leftovers from an
            // earlier attempt, with their -wal and -shm files, are cleared first.
            var restoredPath = _databasePath + ".restore";
            DeleteDatabaseFiles(restoredPath);
            File.WriteAllBytes(restoredPath, snapshot.DatabaseBytes.ToArray());
            try
            {
                EncryptedVaultDatabase.Validate(restoredPath, document.AccountId, vaultKey.Span);
                lock (_fileLock)
                {
                    // A WAL left by the old vault would be replayed into the restored file.
                    DeleteDatabaseFiles(_databasePath);
                    // File.Move without overwrite succeeds here because the target was just
                    // deleted inside the same lock.
                    File.Move(restoredPath, _databasePath);
                }
            }
            finally
            {
                // After a successful move the staged name is gone and this clears any -wal or -shm
                // left under it; after a failure it also removes the staged copy.
                DeleteDatabaseFiles(restoredPath);
            }

            // The document is rewritten only after the database swap succeeded, so any failure
            // above leaves the old document in place.
            WriteDocument(document);
        }, cancellationToken);
    }

    /// <summary>
    /// Worked case: CreateAsync passes a document with profile P and no database exists, so Create
    /// builds the vault from P and the document is rewritten with Profile null. At a later unlock
    /// the database exists and Profile is null, so only Validate runs. With no database and no
    /// profile there is nothing to build from, and InvalidDataException is thrown.
    /// </summary>
    private void EnsureVault(LocalAccountDocument account, ReadOnlySpan<byte> vaultKey, UserPreferences preferences)
    {
        if (!File.Exists(_databasePath))
        {
            var profile = account.Profile
                ?? throw new InvalidDataException("Šifrirana PRITABEX baza ne postoji.");
            EncryptedVaultDatabase.Create(_databasePath, account.AccountId, vaultKey, profile, preferences);
        }
        else
        {
            EncryptedVaultDatabase.Validate(_databasePath, account.AccountId, vaultKey);
            // A profile still in the document overwrites the one stored in the vault, and only
            // after the key has been validated.
            if (account.Profile is not null)
            {
                EncryptedVaultDatabase.SaveProfile(_databasePath, account.AccountId, vaultKey, account.Profile);
            }
        }

        // A profile carried in the document now lives in the vault, so the document drops it.
        if (account.Profile is not null)
        {
            // The with expression writes a copy, so the caller's document object keeps its
            // Profile.
            WriteDocument(account with { Profile = null });
        }
    }

    private void WriteDocument(LocalAccountDocument account)
    {
        WriteAtomically(_accountPath, stream => JsonSerializer.Serialize(stream, account, JsonOptions));
    }

    /// <summary>
    /// Both malformed JSON and a literal null become InvalidDataException, so callers handle one
    /// exception type for an unreadable document.
    /// </summary>
    private static LocalAccountDocument DeserializeDocument(ReadOnlySpan<byte> json)
    {
        try
        {
            return JsonSerializer.Deserialize<LocalAccountDocument>(json, JsonOptions)
                ?? throw new InvalidDataException("Lokalni račun nije moguće učitati.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Lokalni račun nije moguće učitati.", exception);
        }
    }

    private void WriteAtomically(string path, Action<Stream> write)
    {
        // The lock is per instance; WriteFileAtomically itself takes none, and the icon cache
        // store calls it directly.
        lock (_fileLock)
        {
            WriteFileAtomically(path, write);
        }
    }

    /// <summary>
    /// Writes a temporary file beside path, flushes it to disk and then moves it over path, so a
    /// crash leaves either the old file or the new one, never half of one.
    /// </summary>
    internal static void WriteFileAtomically(string path, Action<Stream> write)
    {
        // The temporary file sits in the target's directory, so the final move is a rename within
        // one volume; GetDirectoryName is non-null for the absolute paths both callers pass.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix plus FileMode.CreateNew keeps concurrent writers to the same target from
        // sharing or reusing a temporary file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                // flushToDisk pushes the bytes past the OS cache before the rename, so the rename
                // does not reach disk ahead of the content.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and Delete does nothing;
            // after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Removes the database file and its -wal and -shm companions; File.Delete skips any that are
    /// missing without error.
    /// </summary>
    private static void DeleteDatabaseFiles(string path)
    {
        File.Delete(path);
        File.Delete(path + "-wal");
        File.Delete(path + "-shm");
    }
}
