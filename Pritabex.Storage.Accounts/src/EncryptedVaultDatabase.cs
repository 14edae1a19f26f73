/*
 * Keeps one account's vault in an encrypted SQLite file opened through a keyed SQLite build. Each
 * public method opens its own unpooled connection with a 32-byte raw key, and each one except
 * Create then checks that the file's account_id metadata matches the caller before reading or
 * writing. Encrypted values are split into algorithm, nonce, ciphertext and tag: they move through
 * the API as Base64 strings in ProtectedPayload and are stored as blobs. Vault records and
 * categories carry a revision number, and every write must name the revision it expects, so
 * concurrent edits fail instead of overwriting each other. A version-1 file gets the categories
 * table only when Validate or PrepareBackup runs MigrateSchema, so one of those must run before
 * the category methods are used on such a file.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Security;
using Pritabex.Domain;
using Microsoft.Data.Sqlite;

namespace Pritabex.Storage.Accounts;

internal static class EncryptedVaultDatabase
{
    private const int SchemaVersion = 2;
    /// <summary>
    /// Key of the vault_metadata row that holds the crash-report preference as an enum name,
    /// because the preferences table has no column for it.
    /// </summary>
    private const string CrashReportsMetadataName = "crash_reports";
    /// <summary>
    /// Guards the one-time provider setup in EnsureProviderInitialized, together with _initialized.
    /// </summary>
    private static readonly object InitializationLock = new();
    private static bool _initialized;

    /// <summary>
    /// Builds a new vault file: creates the schema, writes account_id and schema_version metadata,
    /// the encrypted profile and the preferences row. All of this is committed in one transaction,
    /// so either the whole set is written or none of it is.
    /// </summary>
    public static void Create(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload profile,
        UserPreferences preferences)
    {
        // Create never opens or overwrites an existing file; an existing vault is reached only
        // through the other methods, whose Open call uses create: false.
        if (File.Exists(path))
        {
            throw new IOException("PRITABEX baza već postoji.");
        }

        // Ensures the parent folder exists, because ReadWriteCreate mode creates the file but not
        // its directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = Open(path, vaultKey, create: true);
        using var transaction = connection.BeginTransaction();
        // The tables use TEXT or INTEGER primary keys, and the WITHOUT ROWID tables are stored
        // keyed by name or id. The preferences CHECK (id = 1) limits that table to a single row.
        // Setting user_version here, inside the same transaction, marks the file as already at
        // SchemaVersion, so MigrateSchema leaves it unchanged later.
        ExecuteNonQuery(
            connection,
            transaction,
            """
            CREATE TABLE vault_metadata (
                name TEXT PRIMARY KEY NOT NULL,
                value TEXT NOT NULL
            ) WITHOUT ROWID;

            CREATE TABLE protected_values (
                name TEXT PRIMARY KEY NOT NULL,
                algorithm TEXT NOT NULL,
                nonce BLOB NOT NULL,
                ciphertext BLOB NOT NULL,
                tag BLOB NOT NULL
            ) WITHOUT ROWID;

            CREATE TABLE preferences (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                auto_lock_minutes INTEGER NOT NULL,
                clipboard_clear_seconds INTEGER NOT NULL,
                theme INTEGER NOT NULL,
                language TEXT NOT NULL
            );

            CREATE TABLE vault_records (
                id TEXT PRIMARY KEY NOT NULL,
                item_type INTEGER NOT NULL,
                revision INTEGER NOT NULL,
                schema_version INTEGER NOT NULL,
                updated_at_utc TEXT NOT NULL,
                is_deleted INTEGER NOT NULL DEFAULT 0,
                algorithm TEXT NOT NULL,
                nonce BLOB NOT NULL,
                ciphertext BLOB NOT NULL,
                tag BLOB NOT NULL
            ) WITHOUT ROWID;

            CREATE TABLE vault_categories (
                id TEXT PRIMARY KEY NOT NULL,
                revision INTEGER NOT NULL,
                schema_version INTEGER NOT NULL,
                updated_at_utc TEXT NOT NULL,
                is_deleted INTEGER NOT NULL DEFAULT 0,
                algorithm TEXT NOT NULL,
                nonce BLOB NOT NULL,
                ciphertext BLOB NOT NULL,
                tag BLOB NOT NULL
            ) WITHOUT ROWID;

            PRAGMA user_version = 2;
            """);
        // Written only here, and EnsureAccount compares it on every later open, which binds the
        // file to this accountId.
        InsertMetadata(connection, transaction, "account_id", accountId.ToString("D"));
        InsertMetadata(connection, transaction, "schema_version", SchemaVersion.ToString(CultureInfo.InvariantCulture));
        UpsertProfile(connection, transaction, profile);
        UpsertPreferences(connection, transaction, preferences);
        transaction.Commit();
        // Runs after the commit and outside any transaction, so it does not hold the write
        // transaction open.
        ExecuteNonQuery(connection, null, "PRAGMA optimize;");
    }

    /// <summary>
    /// Opens the vault, confirms it belongs to accountId, upgrades a version-1 schema in place and
    /// runs a full integrity check. It throws InvalidDataException on a wrong account, an
    /// unsupported version or a failed check, and Open's key check throws first if the key is
    /// wrong.
    /// </summary>
    public static void Validate(string path, Guid accountId, ReadOnlySpan<byte> vaultKey)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        MigrateSchema(connection);
        EnsureIntegrity(connection);
    }

    /// <summary>
    /// Same checks as Validate, plus a checkpoint before the integrity check, so the main database
    /// file can be copied on its own.
    /// </summary>
    public static void PrepareBackup(string path, Guid accountId, ReadOnlySpan<byte> vaultKey)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        MigrateSchema(connection);
        // TRUNCATE copies every committed page from the write-ahead log into the main file and
        // then empties the log to zero bytes, so a copy of the main file alone contains all
        // committed data.
        ExecuteNonQuery(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        EnsureIntegrity(connection);
    }

    private static void EnsureIntegrity(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        var result = Convert.ToString(
            command.ExecuteScalar(),
            CultureInfo.InvariantCulture);
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Provjera integriteta PRITABEX baze nije uspjela.");
        }
    }

    /// <summary>
    /// Unlike LoadProtectedValue, which returns null for a missing row, a missing profile row is
    /// treated as a damaged file and throws. Create always writes this row.
    /// </summary>
    public static ProtectedPayload LoadProfile(string path, Guid accountId, ReadOnlySpan<byte> vaultKey)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT algorithm, nonce, ciphertext, tag\nFROM protected_values\nWHERE name = 'profile';";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidDataException("Šifrirani profil nije pronađen u PRITABEX bazi.");
        }
        return new ProtectedPayload
        {
            Algorithm = reader.GetString(0),
            Nonce = Convert.ToBase64String((byte[])reader[1]),
            Ciphertext = Convert.ToBase64String((byte[])reader[2]),
            Tag = Convert.ToBase64String((byte[])reader[3])
        };
    }

    public static void SaveProfile(string path, Guid accountId, ReadOnlySpan<byte> vaultKey, ProtectedPayload profile)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        // Every command run inside this transaction must have Transaction set;
        // Microsoft.Data.Sqlite refuses to run a command that omits it while a transaction is open
        // on the connection.
        using var transaction = connection.BeginTransaction();
        UpsertProfile(connection, transaction, profile);
        transaction.Commit();
    }

    public static ProtectedPayload? LoadTwoFactor(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey)
    {
        // Returns null when no two-factor settings have been saved yet.
        return LoadProtectedValue(path, accountId, vaultKey, "two_factor");
    }

    public static void SaveTwoFactor(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload settings)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        // Replaces any earlier two_factor row completely; the payload is not merged with the
        // stored one.
        UpsertProtectedValue(connection, transaction, "two_factor", settings);
        transaction.Commit();
    }

    public static void DeleteTwoFactor(string path, Guid accountId, ReadOnlySpan<byte> vaultKey)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        // A single statement that commits on its own, without an explicit transaction. Deleting
        // when no two_factor row exists changes nothing and does not throw.
        command.CommandText = "DELETE FROM protected_values WHERE name = 'two_factor';";
        command.ExecuteNonQuery();
    }

    public static ProtectedPayload? LoadDeviceSyncState(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey)
    {
        // Returns null when no device sync state has been stored.
        return LoadProtectedValue(path, accountId, vaultKey, "device_sync");
    }

    public static void SaveDeviceSyncState(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload state)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        // Stores the state in the same name-keyed table as the profile, under the name
        // "device_sync".
        UpsertProtectedValue(connection, transaction, "device_sync", state);
        transaction.Commit();
    }

    public static ProtectedPayload? LoadLoginUsage(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey)
    {
        // Returns null when no login usage state has been stored.
        return LoadProtectedValue(path, accountId, vaultKey, "login_usage");
    }

    public static void SaveLoginUsage(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload state)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        // A later save replaces the whole "login_usage" row.
        UpsertProtectedValue(connection, transaction, "login_usage", state);
        transaction.Commit();
    }

    public static ProtectedPayload? LoadLicenseState(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey)
    {
        // Returns null when no license state has been stored.
        return LoadProtectedValue(path, accountId, vaultKey, "license_state");
    }

    public static void SaveLicenseState(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload state)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        // A later save replaces the whole "license_state" row.
        UpsertProtectedValue(connection, transaction, "license_state", state);
        transaction.Commit();
    }

    /// <summary>
    /// Returns a default UserPreferences when the single preferences row is missing. Otherwise it
    /// combines that row with the crash-report value kept in vault_metadata.
    /// </summary>
    public static UserPreferences LoadPreferences(string path, Guid accountId, ReadOnlySpan<byte> vaultKey)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT auto_lock_minutes, clipboard_clear_seconds, theme, language\nFROM preferences\nWHERE id = 1;";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return new UserPreferences();
        }
        // CrashReports has no column in the preferences table; it is kept as a vault_metadata row,
        // and a file without that row reads as the default.
        using var crashReportsCommand = connection.CreateCommand();
        crashReportsCommand.CommandText = "SELECT value FROM vault_metadata WHERE name = $name;";
        crashReportsCommand.Parameters.AddWithValue("$name", CrashReportsMetadataName);
        return new UserPreferences
        {
            AutoLockMinutes = reader.GetInt32(0),
            ClipboardClearSeconds = reader.GetInt32(1),
            Theme = (AppThemePreference)reader.GetInt32(2),
            Language = reader.GetString(3),
            CrashReports = Enum.TryParse<CrashReportPreference>(crashReportsCommand.ExecuteScalar() as string, out var crashReports)
                ? crashReports
                : new UserPreferences().CrashReports
        };
    }

    public static void SavePreferences(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        UserPreferences preferences)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        UpsertPreferences(connection, transaction, preferences);
        transaction.Commit();
    }

    /// <summary>
    /// Returns records newest first. When includeDeleted is false, soft-deleted rows are left out.
    /// If any row has a bad id, item type or timestamp, the whole load throws rather than skipping
    /// that row.
    /// </summary>
    public static IReadOnlyList<EncryptedVaultRecord> LoadVaultRecords(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        bool includeDeleted)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        // updated_at_utc is sorted as text. This matches time order because SaveVaultRecord writes
        // every value in the same UTC round-trip "O" format, which has fixed-width fields and the
        // same zero offset.
        command.CommandText = includeDeleted
            ? """
                SELECT id, item_type, revision, schema_version, updated_at_utc,
                       is_deleted, algorithm, nonce, ciphertext, tag
                FROM vault_records
                ORDER BY updated_at_utc DESC;
                """
            : """
                SELECT id, item_type, revision, schema_version, updated_at_utc,
                       is_deleted, algorithm, nonce, ciphertext, tag
                FROM vault_records
                WHERE is_deleted = 0
                ORDER BY updated_at_utc DESC;
                """;
        using var reader = command.ExecuteReader();
        var result = new List<EncryptedVaultRecord>();
        while (reader.Read())
        {
            // Rejects an unparsable or empty id, an item_type that is not a defined VaultItemType
            // value, and a timestamp that does not parse. The payload is not decrypted or checked
            // here.
            if (!Guid.TryParse(reader.GetString(0), out var id) || id == Guid.Empty
                || !Enum.IsDefined(typeof(VaultItemType), reader.GetInt32(1))
                || !DateTimeOffset.TryParse(
                    reader.GetString(4),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var updatedAt))
            {
                throw new InvalidDataException("PRITABEX baza sadrži neispravne metapodatke zapisa.");
            }
            result.Add(new EncryptedVaultRecord
            {
                Id = id,
                ItemType = (VaultItemType)reader.GetInt32(1),
                Revision = reader.GetInt64(2),
                SchemaVersion = reader.GetInt32(3),
                UpdatedAt = updatedAt,
                IsDeleted = reader.GetInt32(5) != 0,
                Payload = new ProtectedPayload
                {
                    Algorithm = reader.GetString(6),
                    Nonce = Convert.ToBase64String((byte[])reader[7]),
                    Ciphertext = Convert.ToBase64String((byte[])reader[8]),
                    Tag = Convert.ToBase64String((byte[])reader[9])
                }
            });
        }
        return result;
    }

    /// <summary>
    /// Inserts or updates one record using optimistic concurrency: record.Revision must equal
    /// expectedRevision + 1, and the stored row must still be at expectedRevision. For a new
    /// record, the caller passes expectedRevision 0 and Revision 1.
    /// </summary>
    public static void SaveVaultRecord(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        EncryptedVaultRecord record,
        long expectedRevision)
    {
        // These argument checks run before the file is opened. For example, expectedRevision 3
        // with Revision 5 is rejected here, as are a negative expectedRevision and a SchemaVersion
        // below 1.
        if (record.Id == Guid.Empty || record.Revision != expectedRevision + 1L
            || record.SchemaVersion < 1 || expectedRevision < 0L)
        {
            throw new ArgumentException("Metapodaci zapisa nisu ispravni.", nameof(record));
        }
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // If the id is absent, the row is inserted. If it exists, the update runs only when the
        // stored revision equals $expected; otherwise the conflict clause changes nothing and zero
        // rows are reported.
        command.CommandText = """
            INSERT INTO vault_records(
                id, item_type, revision, schema_version, updated_at_utc, is_deleted,
                algorithm, nonce, ciphertext, tag)
            VALUES (
                $id, $type, $revision, $schema, $updated, $deleted,
                $algorithm, $nonce, $ciphertext, $tag)
            ON CONFLICT(id) DO UPDATE SET
                item_type = excluded.item_type,
                revision = excluded.revision,
                schema_version = excluded.schema_version,
                updated_at_utc = excluded.updated_at_utc,
                is_deleted = excluded.is_deleted,
                algorithm = excluded.algorithm,
                nonce = excluded.nonce,
                ciphertext = excluded.ciphertext,
                tag = excluded.tag
            WHERE vault_records.revision = $expected;
            """;
        command.Parameters.AddWithValue("$id", record.Id.ToString("D"));
        command.Parameters.AddWithValue("$type", (int)record.ItemType);
        command.Parameters.AddWithValue("$revision", record.Revision);
        command.Parameters.AddWithValue("$schema", record.SchemaVersion);
        // Normalised to UTC in the round-trip format so that LoadVaultRecords can parse it back
        // and the text ordering by updated_at_utc stays in time order.
        command.Parameters.AddWithValue("$updated", record.UpdatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$deleted", record.IsDeleted ? 1 : 0);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        command.Parameters.AddWithValue("$algorithm", record.Payload.Algorithm);
        // Invalid Base64 throws here, before the statement runs, so nothing is written and the
        // uncommitted transaction is rolled back when it is disposed.
        command.Parameters.Add("$nonce", SqliteType.Blob).Value = Convert.FromBase64String(record.Payload.Nonce);
        command.Parameters.Add("$ciphertext", SqliteType.Blob).Value = Convert.FromBase64String(record.Payload.Ciphertext);
        command.Parameters.Add("$tag", SqliteType.Blob).Value = Convert.FromBase64String(record.Payload.Tag);
        // Example: if the stored revision is 3 and the caller sends Revision 4 with expected 3,
        // one row changes. If another writer already saved revision 4, the stored 4 does not equal
        // 3, zero rows change, and this throws without committing. A new record sent with expected
        // 0 for an id that already exists at revision 1 or higher fails the same way.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Stavka je u međuvremenu promijenjena. Osvježite trezor i pokušajte ponovo.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Removes a record for good, but only if it has already been soft-deleted through
    /// SaveVaultRecord and its revision still matches. expectedRevision must be at least 1, because
    /// any stored record has revision 1 or higher.
    /// </summary>
    public static void PermanentlyDeleteVaultRecord(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        Guid recordId,
        long expectedRevision)
    {
        if (recordId == Guid.Empty || expectedRevision < 1L)
        {
            throw new ArgumentException("Metapodaci zapisa nisu ispravni.", nameof(recordId));
        }
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM vault_records
            WHERE id = $id AND revision = $expected AND is_deleted = 1;
            """;
        command.Parameters.AddWithValue("$id", recordId.ToString("D"));
        command.Parameters.AddWithValue("$expected", expectedRevision);
        // Zero rows are deleted when the id is missing, the revision has moved on, or the record
        // was restored (is_deleted = 0). All three cases throw the same InvalidOperationException.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Stavka više nije u kanti ili je u međuvremenu promijenjena.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Works the same way as LoadVaultRecords for the vault_categories table, which has no
    /// item_type column, so there is no enum check.
    /// </summary>
    public static IReadOnlyList<EncryptedVaultCategoryRecord> LoadVaultCategories(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        bool includeDeleted)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        command.CommandText = includeDeleted
            ? """
                SELECT id, revision, schema_version, updated_at_utc, is_deleted,
                       algorithm, nonce, ciphertext, tag
                FROM vault_categories
                ORDER BY updated_at_utc DESC;
                """
            : """
                SELECT id, revision, schema_version, updated_at_utc, is_deleted,
                       algorithm, nonce, ciphertext, tag
                FROM vault_categories
                WHERE is_deleted = 0
                ORDER BY updated_at_utc DESC;
                """;
        using var reader = command.ExecuteReader();
        var result = new List<EncryptedVaultCategoryRecord>();
        while (reader.Read())
        {
            // Column indexes here are shifted by one compared with vault_records because item_type
            // is absent.
            if (!Guid.TryParse(reader.GetString(0), out var id) || id == Guid.Empty
                || !DateTimeOffset.TryParse(
                    reader.GetString(3),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var updatedAt))
            {
                throw new InvalidDataException("PRITABEX baza sadrži neispravne metapodatke kategorije.");
            }
            result.Add(new EncryptedVaultCategoryRecord
            {
                Id = id,
                Revision = reader.GetInt64(1),
                SchemaVersion = reader.GetInt32(2),
                UpdatedAt = updatedAt,
                IsDeleted = reader.GetInt32(4) != 0,
                Payload = new ProtectedPayload
                {
                    Algorithm = reader.GetString(5),
                    Nonce = Convert.ToBase64String((byte[])reader[6]),
                    Ciphertext = Convert.ToBase64String((byte[])reader[7]),
                    Tag = Convert.ToBase64String((byte[])reader[8])
                }
            });
        }
        return result;
    }

    /// <summary>
    /// Uses the same revision rules as SaveVaultRecord: Revision must be expectedRevision + 1,
    /// expectedRevision 0 is used for a new category, and a mismatch with the stored revision
    /// throws without committing.
    /// </summary>
    public static void SaveVaultCategory(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        EncryptedVaultCategoryRecord record,
        long expectedRevision)
    {
        if (record.Id == Guid.Empty || record.Revision != expectedRevision + 1L
            || record.SchemaVersion < 1 || expectedRevision < 0L)
        {
            throw new ArgumentException("Metapodaci kategorije nisu ispravni.", nameof(record));
        }
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // On a version-1 file this table does not exist until MigrateSchema has run from Validate
        // or PrepareBackup.
        command.CommandText = """
            INSERT INTO vault_categories(
                id, revision, schema_version, updated_at_utc, is_deleted,
                algorithm, nonce, ciphertext, tag)
            VALUES (
                $id, $revision, $schema, $updated, $deleted,
                $algorithm, $nonce, $ciphertext, $tag)
            ON CONFLICT(id) DO UPDATE SET
                revision = excluded.revision,
                schema_version = excluded.schema_version,
                updated_at_utc = excluded.updated_at_utc,
                is_deleted = excluded.is_deleted,
                algorithm = excluded.algorithm,
                nonce = excluded.nonce,
                ciphertext = excluded.ciphertext,
                tag = excluded.tag
            WHERE vault_categories.revision = $expected;
            """;
        command.Parameters.AddWithValue("$id", record.Id.ToString("D"));
        command.Parameters.AddWithValue("$revision", record.Revision);
        command.Parameters.AddWithValue("$schema", record.SchemaVersion);
        command.Parameters.AddWithValue(
            "$updated",
            record.UpdatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$deleted", record.IsDeleted ? 1 : 0);
        command.Parameters.AddWithValue("$expected", expectedRevision);
        command.Parameters.AddWithValue("$algorithm", record.Payload.Algorithm);
        command.Parameters.Add("$nonce", SqliteType.Blob).Value = Convert.FromBase64String(
            record.Payload.Nonce);
        command.Parameters.Add("$ciphertext", SqliteType.Blob).Value =
            Convert.FromBase64String(record.Payload.Ciphertext);
        command.Parameters.Add("$tag", SqliteType.Blob).Value = Convert.FromBase64String(
            record.Payload.Tag);
        // Fails with zero changed rows when the stored revision differs from expectedRevision,
        // which means another save got there first.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException(
                "Kategorija je u međuvremenu promijenjena. Osvježite trezor i pokušajte ponovo.");
        }
        transaction.Commit();
    }

    /// <summary>
    /// Opens and keys a connection, then forces a read so that a wrong key fails here and not on a
    /// later query. Any failure after the handle is opened disposes it before the exception is
    /// rethrown.
    /// </summary>
    private static SqliteConnection Open(string path, ReadOnlySpan<byte> vaultKey, bool create)
    {
        EnsureProviderInitialized();
        // ApplyRawKey's buffer is sized for exactly 64 hex digits, that is a 32-byte key, so this
        // length check must run before it.
        if (vaultKey.Length != VaultKeyProtector.KeySizeBytes)
        {
            throw new ArgumentException("Vault key must be 256 bits.", nameof(vaultKey));
        }
        if (!create && !File.Exists(path))
        {
            throw new InvalidDataException("Šifrirana PRITABEX baza ne postoji.");
        }
        // With pooling off, disposing the connection closes the native handle, so no keyed handle
        // stays open between calls. The private cache keeps pages from being shared with other
        // connections.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        try
        {
            // Selects the cipher scheme and its compatibility setting before the key is applied,
            // because they determine how the key is used to read the file.
            ExecuteNonQuery(connection, null, "PRAGMA cipher = 'sqlcipher'; PRAGMA legacy = 4;");
            ApplyRawKey(connection, vaultKey);
            // The key is not checked until a page is read. Counting sqlite_master reads the first
            // page, so a wrong key or a non-database file throws here, inside the try block.
            ExecuteScalar(connection, "SELECT count(*) FROM sqlite_master;");
            // secure_delete overwrites deleted content, temp_store keeps temporary tables and
            // indexes in memory rather than temporary files, and busy_timeout waits up to 5000 ms
            // for another connection's lock before failing.
            ExecuteNonQuery(
                connection,
                null,
                """
                PRAGMA foreign_keys = ON;
                PRAGMA secure_delete = ON;
                PRAGMA temp_store = MEMORY;
                PRAGMA busy_timeout = 5000;
                """);
            if (create)
            {
                // Write-ahead-log journal mode is stored in the database file, so later opens use
                // WAL without setting it again.
                ExecuteNonQuery(connection, null, "PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL;");
            }
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Passes the key to sqlite3_key as the text x'&lt;64 hex digits&gt;', a form that the
    /// SQLCipher scheme takes as raw key bytes rather than as a passphrase to derive a key from.
    /// </summary>
    private static void ApplyRawKey(SqliteConnection connection, ReadOnlySpan<byte> vaultKey)
    {
        // 67 bytes = the letters x and a quote (2) + 64 hex digits for 32 key bytes + a closing
        // quote (1).
        var sql = new byte[67];
        sql[0] = (byte)'x';
        sql[1] = (byte)'\'';
        // Writes the hex digits straight into the byte buffer as UTF-8, so no managed string copy
        // of the key is created.
        Convert.TryToHexString(vaultKey, sql.AsSpan(2, 64), out _);
        sql[^1] = (byte)'\'';
        try
        {
            var rc = SQLitePCL.raw.sqlite3_key(connection.Handle, sql);
            if (rc != SQLitePCL.raw.SQLITE_OK)
            {
                throw new SqliteException("Nije moguće primijeniti ključ PRITABEX baze.", rc);
            }
        }
        finally
        {
            // Zeroes the hex form of the key whether keying succeeds or fails, so it does not stay
            // in memory.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(sql);
        }
    }

    /// <summary>
    /// Double-checked lock: the first check avoids taking the lock once setup is done, and the
    /// second stops two threads that both passed the first check from calling Init twice.
    /// </summary>
    private static void EnsureProviderInitialized()
    {
        if (_initialized)
        {
            return;
        }
        lock (InitializationLock)
        {
            if (_initialized)
            {
                return;
            }
            SQLitePCL.Batteries_V2.Init();
            _initialized = true;
        }
    }

    /// <summary>
    /// A missing account_id row makes ExecuteScalar return null, so TryParse fails and this throws.
    /// The same happens with a file that opens with the right key but was created for a different
    /// account.
    /// </summary>
    private static void EnsureAccount(SqliteConnection connection, Guid accountId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM vault_metadata WHERE name = 'account_id';";
        if (!Guid.TryParse(command.ExecuteScalar() as string, out var actual) || actual != accountId)
        {
            throw new InvalidDataException("PRITABEX baza ne pripada ovom računu.");
        }
    }

    /// <summary>
    /// Supports only the 1 to 2 upgrade. A file already at SchemaVersion returns at once, and any
    /// other version, including 0, throws InvalidDataException.
    /// </summary>
    private static void MigrateSchema(SqliteConnection connection)
    {
        var version = Convert.ToInt32(
            ExecuteScalar(connection, "PRAGMA user_version;"),
            CultureInfo.InvariantCulture);
        if (version == SchemaVersion)
        {
            return;
        }
        if (version != 1)
        {
            throw new InvalidDataException($"Verzija PRITABEX baze {version} nije podržana.");
        }

        // The table creation, the metadata row update and the user_version change all commit
        // together, so a failure partway through leaves the file at version 1.
        using var transaction = connection.BeginTransaction();
        ExecuteNonQuery(connection, transaction, """
            CREATE TABLE vault_categories (
                id TEXT PRIMARY KEY NOT NULL,
                revision INTEGER NOT NULL,
                schema_version INTEGER NOT NULL,
                updated_at_utc TEXT NOT NULL,
                is_deleted INTEGER NOT NULL DEFAULT 0,
                algorithm TEXT NOT NULL,
                nonce BLOB NOT NULL,
                ciphertext BLOB NOT NULL,
                tag BLOB NOT NULL
            ) WITHOUT ROWID;

            UPDATE vault_metadata SET value = '2' WHERE name = 'schema_version';
            PRAGMA user_version = 2;
            """);
        transaction.Commit();
    }

    /// <summary>
    /// Uses a plain INSERT, so a name that already exists breaks the primary key and throws. This
    /// is why it is called only on the fresh tables in Create.
    /// </summary>
    private static void InsertMetadata(SqliteConnection connection, SqliteTransaction transaction, string name, string value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO vault_metadata(name, value) VALUES ($name, $value);";
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The profile shares the protected_values table with the other named payloads and is stored
    /// under the name "profile".
    /// </summary>
    private static void UpsertProfile(SqliteConnection connection, SqliteTransaction transaction, ProtectedPayload profile)
    {
        UpsertProtectedValue(connection, transaction, "profile", profile);
    }

    /// <summary>
    /// Shared by the Load methods that return null when nothing is stored. It reads at most one row
    /// because name is the primary key.
    /// </summary>
    private static ProtectedPayload? LoadProtectedValue(
        string path,
        Guid accountId,
        ReadOnlySpan<byte> vaultKey,
        string name)
    {
        using var connection = Open(path, vaultKey, create: false);
        EnsureAccount(connection, accountId);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT algorithm, nonce, ciphertext, tag FROM protected_values WHERE name = $name;";
        command.Parameters.AddWithValue("$name", name);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new ProtectedPayload
        {
            Algorithm = reader.GetString(0),
            Nonce = Convert.ToBase64String((byte[])reader[1]),
            Ciphertext = Convert.ToBase64String((byte[])reader[2]),
            Tag = Convert.ToBase64String((byte[])reader[3])
        } : null;
    }

    /// <summary>
    /// Keeps one row per name and replaces all four payload columns on conflict. Base64 decoding
    /// happens before the statement runs, so invalid input throws before any change is made.
    /// </summary>
    private static void UpsertProtectedValue(SqliteConnection connection, SqliteTransaction transaction, string name, ProtectedPayload value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO protected_values(name, algorithm, nonce, ciphertext, tag)
            VALUES ($name, $algorithm, $nonce, $ciphertext, $tag)
            ON CONFLICT(name) DO UPDATE SET
                algorithm = excluded.algorithm,
                nonce = excluded.nonce,
                ciphertext = excluded.ciphertext,
                tag = excluded.tag;
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$algorithm", value.Algorithm);
        command.Parameters.Add("$nonce", SqliteType.Blob).Value = Convert.FromBase64String(value.Nonce);
        command.Parameters.Add("$ciphertext", SqliteType.Blob).Value = Convert.FromBase64String(value.Ciphertext);
        command.Parameters.Add("$tag", SqliteType.Blob).Value = Convert.FromBase64String(value.Tag);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the single preferences row (id 1) and the crash-report metadata row inside the
    /// caller's transaction, so both commit together or neither does.
    /// </summary>
    private static void UpsertPreferences(SqliteConnection connection, SqliteTransaction transaction, UserPreferences preferences)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO preferences(id, auto_lock_minutes, clipboard_clear_seconds, theme, language)
            VALUES (1, $autoLock, $clipboard, $theme, $language)
            ON CONFLICT(id) DO UPDATE SET
                auto_lock_minutes = excluded.auto_lock_minutes,
                clipboard_clear_seconds = excluded.clipboard_clear_seconds,
                theme = excluded.theme,
                language = excluded.language;
            """;
        command.Parameters.AddWithValue("$autoLock", preferences.AutoLockMinutes);
        command.Parameters.AddWithValue("$clipboard", preferences.ClipboardClearSeconds);
        command.Parameters.AddWithValue("$theme", (int)preferences.Theme);
        command.Parameters.AddWithValue("$language", preferences.Language);
        command.ExecuteNonQuery();

        using var crashReportsCommand = connection.CreateCommand();
        crashReportsCommand.Transaction = transaction;
        crashReportsCommand.CommandText = """
            INSERT INTO vault_metadata(name, value) VALUES ($name, $value)
            ON CONFLICT(name) DO UPDATE SET value = excluded.value;
            """;
        crashReportsCommand.Parameters.AddWithValue("$name", CrashReportsMetadataName);
        // Stored as the enum name, which LoadPreferences parses back with Enum.TryParse.
        crashReportsCommand.Parameters.AddWithValue("$value", preferences.CrashReports.ToString());
        crashReportsCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// The transaction may be null when nothing is in progress. Callers pass the open transaction
    /// because Microsoft.Data.Sqlite rejects commands that omit it while a transaction is active.
    /// </summary>
    private static void ExecuteNonQuery(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Never attaches a transaction, so it is called only when none is open on the connection, as
    /// in Open and before MigrateSchema begins its transaction.
    /// </summary>
    private static object? ExecuteScalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
