/*
 * Packs a vault snapshot into a password-encrypted, self-describing byte container and restores
 * it. Protect serializes the snapshot into a binary record that carries a hash of each payload. It
 * then derives a 32-byte key from the backup password with Argon2id over a fresh random salt. It
 * seals the record with AES-256-GCM, using the container header as associated data, so no header
 * byte can change without decryption failing. Unprotect reads the header fields in the order
 * CreateContainerHeader writes them, requires every format identifier and Argon2id parameter to
 * equal this class's constants, and checks all lengths before allocating. It then decrypts and
 * passes the record to DeserializeSnapshot, which builds a PortableBackupSnapshot that owns the
 * two payload arrays and zeroes them on Dispose.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pritabex.Security;

/// <summary>
/// Encrypts and restores a complete PRITABEX vault snapshot. The key is derived
/// from a separate backup password.
/// </summary>
public sealed class PortableBackupProtector
{
    public const string FileExtension = ".pritabex-backup";

    /// <summary>
    /// Unprotect rejects an input of zero bytes, or of more than this many bytes, before reading
    /// any field.
    /// </summary>
    public const long MaximumBackupFileSizeBytes = 268_505_088L;

    /// <summary>
    /// Written into the container header and required to match exactly on restore; SnapshotVersion
    /// plays the same role for the decrypted record in DeserializeSnapshot.
    /// </summary>
    private const int ContainerVersion = 1;
    private const int SnapshotVersion = 1;

    /// <summary>
    /// Written after the container version; Unprotect rejects any other pair with
    /// InvalidDataException.
    /// </summary>
    private const int KdfIdArgon2id = 1;
    private const int CipherIdAes256Gcm = 1;

    private const int SaltSizeBytes = 16;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private const int KeySizeBytes = 32;
    /// <summary>
    /// 64 * 1024 KiB is 64 MiB. All three Argon2id settings are stored in every header, and
    /// Unprotect refuses stored values that differ from these constants, so changing any of them
    /// makes existing backups unreadable by this code.
    /// </summary>
    private const int ArgonMemorySizeKiB = 64 * 1024;
    private const int ArgonPasses = 3;
    private const int ArgonParallelism = 1;
    /// <summary>
    /// Equal to the 32-byte SHA-256 output; used to read the two stored payload hashes.
    /// </summary>
    private const int HashSizeBytes = KeySizeBytes;

    /// <summary>
    /// First 8 bytes of the outer container and of the decrypted record; EnsureMagic compares them
    /// byte for byte.
    /// </summary>
    private static readonly byte[] ContainerMagic = "LOKOTBKP"u8.ToArray();
    private static readonly byte[] SnapshotMagic = "LOKOTDAT"u8.ToArray();

    /// <summary>
    /// Returns header, ciphertext and 16-byte tag joined in one new array. Every intermediate
    /// buffer is zeroed before the method exits, which leaves the result intact because it is a
    /// separate copy.
    /// </summary>
    public byte[] Protect(
        PortableBackupSnapshot snapshot,
        string backupPassword)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        BackupPasswordPolicy.ThrowIfInvalid(backupPassword);

        var plaintext = SerializeSnapshot(snapshot);
        // Salt and nonce are random on each call, so protecting the same snapshot twice with the
        // same password gives a different key and different output.
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var key = new byte[KeySizeBytes];
        // AES-GCM ciphertext has exactly the plaintext's length, so the header can record that
        // length before encryption.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];
        byte[]? header = null;

        try
        {
            Argon2idKeyDerivation.Derive(
                backupPassword,
                salt,
                key,
                ArgonMemorySizeKiB,
                ArgonPasses,
                ArgonParallelism);

            // The header has to exist before Encrypt because its bytes are the associated data:
            // changing any of them, including the Argon2id parameters, salt, nonce or length,
            // makes the tag check fail on restore.
            header = CreateContainerHeader(salt, nonce, ciphertext.Length);

            using var aes = new AesGcm(key, TagSizeBytes);
            aes.Encrypt(nonce, plaintext, ciphertext, tag, header);

            // Example: a 1,000-byte record gives a 76-byte header (8 magic, six 4-byte integers,
            // 4+16 salt, 4+12 nonce, 8 length), 1,000 ciphertext bytes and a 16-byte tag, 1,092
            // bytes in all.
            var result = new byte[header.Length + ciphertext.Length + tag.Length];
            header.CopyTo(result, 0);
            ciphertext.CopyTo(result, header.Length);
            tag.CopyTo(result, header.Length + ciphertext.Length);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);

            if (header is not null)
            {
                CryptographicOperations.ZeroMemory(header);
            }
        }
    }

    /// <summary>
    /// Format and hash errors surface as InvalidDataException, and truncated fields as
    /// EndOfStreamException from BinaryReader or ReadExactBytes. A wrong password or any altered
    /// byte makes AesGcm.Decrypt throw a CryptographicException. The caller owns the returned
    /// snapshot; disposing it zeroes the payloads.
    /// </summary>
    public PortableBackupSnapshot Unprotect(
        byte[] protectedBackup,
        string backupPassword)
    {
        ArgumentNullException.ThrowIfNull(protectedBackup);
        // Restore accepts any non-empty password of up to 256 characters instead of applying
        // BackupPasswordPolicy.
        ValidatePasswordForRestore(backupPassword);

        if (protectedBackup.Length <= 0 ||
            protectedBackup.Length > MaximumBackupFileSizeBytes)
        {
            throw new InvalidDataException(
                "PRITABEX backup ima nepodržanu veličinu.");
        }

        // Fields are consumed strictly in the order CreateContainerHeader writes them; reordering
        // either side breaks every existing backup.
        using var stream = new MemoryStream(protectedBackup, writable: false);
        using var reader = new BinaryReader(
            stream,
            Encoding.UTF8,
            leaveOpen: true);

        EnsureMagic(
            reader,
            ContainerMagic,
            "PRITABEX backup nije prepoznat.");

        if (reader.ReadInt32() != ContainerVersion)
        {
            throw new InvalidDataException(
                "Verzija PRITABEX backupa nije podržana.");
        }

        var keyDerivationId = reader.ReadInt32();
        var cipherId = reader.ReadInt32();

        if (keyDerivationId != KdfIdArgon2id || cipherId != CipherIdAes256Gcm)
        {
            throw new InvalidDataException(
                "Kriptografski format PRITABEX backupa nije podržan.");
        }

        // Because the stored values must equal the constants, the Derive call below uses the same
        // parameters that Protect used.
        var memorySizeKiB = reader.ReadInt32();
        var passes = reader.ReadInt32();
        var parallelism = reader.ReadInt32();

        if (memorySizeKiB != ArgonMemorySizeKiB ||
            passes != ArgonPasses ||
            parallelism != ArgonParallelism)
        {
            throw new InvalidDataException(
                "Argon2id parametri PRITABEX backupa nisu podržani.");
        }

        // Each length prefix must equal the fixed size: 16 for the salt, 12 for the nonce.
        var salt = ReadExactVariableBytes(
            reader,
            expectedLength: SaltSizeBytes,
            fieldName: "salt");

        var nonce = ReadExactVariableBytes(
            reader,
            expectedLength: NonceSizeBytes,
            fieldName: "nonce");

        var ciphertextLength = reader.ReadInt64();

        // Checked before allocating from an untrusted value.
        const long maximumCiphertextLength = 268_502_016;

        // The int.MaxValue test keeps the later int cast and the span offsets in range. Salt and
        // nonce are zeroed by hand on this exit and on the next one because the finally below is
        // not yet active.
        if (ciphertextLength <= 0 ||
            ciphertextLength > maximumCiphertextLength ||
            ciphertextLength > int.MaxValue)
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            throw new InvalidDataException(
                "PRITABEX backup sadrži neispravnu veličinu sadržaja.");
        }

        // The stream now sits just past the length field, so its position is the header length (76
        // bytes in the current layout); exactly those bytes were the associated data at encryption
        // time.
        var headerLength = checked((int)stream.Position);
        var expectedFileLength = checked(
            headerLength + ciphertextLength + TagSizeBytes);

        // An exact match rejects both truncated files and trailing bytes, so the tag is always the
        // last 16 bytes. Example: header 76 plus ciphertext 1,000 plus tag 16 means the file must
        // be exactly 1,092 bytes.
        if (expectedFileLength != stream.Length)
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            throw new InvalidDataException(
                "PRITABEX backup je prekinut ili sadrži neočekivane podatke.");
        }

        var key = new byte[KeySizeBytes];
        var plaintext = new byte[checked((int)ciphertextLength)];

        try
        {
            Argon2idKeyDerivation.Derive(
                backupPassword,
                salt,
                key,
                memorySizeKiB,
                passes,
                parallelism);

            using var aes = new AesGcm(key, TagSizeBytes);
            // Spans slice the input without copying: the ciphertext follows the header, the tag
            // follows the ciphertext, and the header itself is the associated data. On a tag
            // mismatch Decrypt throws and no snapshot is built.
            aes.Decrypt(
                nonce,
                protectedBackup.AsSpan(headerLength, plaintext.Length),
                protectedBackup.AsSpan(
                    headerLength + plaintext.Length,
                    TagSizeBytes),
                plaintext,
                protectedBackup.AsSpan(0, headerLength));

            // DeserializeSnapshot reads the payloads into new arrays, so zeroing plaintext in the
            // finally leaves the returned snapshot untouched.
            return DeserializeSnapshot(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// The record holds an 8-byte magic, int32 version, int64 Unix milliseconds, 16-byte account
    /// GUID, int32 bootstrap length, int64 database length, the SHA-256 of each payload, then both
    /// payloads. DeserializeSnapshot reads these in the same order. Creation time keeps only whole
    /// milliseconds through a round trip.
    /// </summary>
    private static byte[] SerializeSnapshot(
        PortableBackupSnapshot snapshot)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(
            memory,
            Encoding.UTF8,
            leaveOpen: true);

        // Both hashes are computed first because they are written ahead of the payloads.
        var bootstrapHash = SHA256.HashData(snapshot.BootstrapBytes.Span);
        var databaseHash = SHA256.HashData(snapshot.DatabaseBytes.Span);

        try
        {
            writer.Write(SnapshotMagic);
            writer.Write(SnapshotVersion);
            writer.Write(snapshot.CreatedAt.ToUnixTimeMilliseconds());
            writer.Write(snapshot.AccountId.ToByteArray());

            // Bootstrap length is int32 and database length int64; the reader must use the same
            // widths.
            writer.Write(snapshot.BootstrapBytes.Length);
            writer.Write((long)snapshot.DatabaseBytes.Length);

            writer.Write(bootstrapHash);
            writer.Write(databaseHash);

            writer.Write(snapshot.BootstrapBytes.Span);
            writer.Write(snapshot.DatabaseBytes.Span);
            writer.Flush();

            // ToArray returns a copy sized to the written data; Protect zeroes that copy after
            // encrypting.
            return memory.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bootstrapHash);
            CryptographicOperations.ZeroMemory(databaseHash);
        }
    }

    /// <summary>
    /// On any failure after the payload arrays exist, they are zeroed before the exception
    /// propagates. On success they become the snapshot's own buffers.
    /// </summary>
    private static PortableBackupSnapshot DeserializeSnapshot(byte[] plaintext)
    {
        using var memory = new MemoryStream(plaintext, writable: false);
        using var reader = new BinaryReader(
            memory,
            Encoding.UTF8,
            leaveOpen: true);

        EnsureMagic(
            reader,
            SnapshotMagic,
            "Sadržaj PRITABEX backupa nije prepoznat.");

        if (reader.ReadInt32() != SnapshotVersion)
        {
            throw new InvalidDataException(
                "Verzija sadržaja PRITABEX backupa nije podržana.");
        }

        DateTimeOffset createdAt;

        try
        {
            // Out-of-range millisecond values make FromUnixTimeMilliseconds throw; this is
            // rewrapped so that every malformed-record error is an InvalidDataException.
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(
                reader.ReadInt64());
        }
        catch (ArgumentOutOfRangeException ex)
        {
            throw new InvalidDataException(
                "PRITABEX backup sadrži neispravan datum.",
                ex);
        }

        // new Guid(byte[]) reads the same 16-byte layout that ToByteArray wrote.
        var accountId = new Guid(ReadExactBytes(reader, 16));

        var bootstrapLength = reader.ReadInt32();
        var databaseLength = reader.ReadInt64();

        // These bounds match the PortableBackupSnapshot constructor, so bad metadata is reported
        // here as InvalidDataException rather than later as an argument exception. The
        // int.MaxValue test guards the int cast below.
        if (accountId == Guid.Empty ||
            bootstrapLength <= 0 ||
            bootstrapLength > PortableBackupSnapshot.MaximumBootstrapSizeBytes ||
            databaseLength <= 0 ||
            databaseLength > PortableBackupSnapshot.MaximumDatabaseSizeBytes ||
            databaseLength > int.MaxValue)
        {
            throw new InvalidDataException(
                "PRITABEX backup sadrži neispravne metapodatke.");
        }

        var expectedBootstrapHash = ReadExactBytes(reader, HashSizeBytes);
        var expectedDatabaseHash = ReadExactBytes(reader, HashSizeBytes);

        var expectedRemainingLength = checked(
            bootstrapLength + databaseLength);

        // After the two 32-byte hashes, exactly bootstrapLength + databaseLength bytes must
        // remain. Extra or missing bytes are rejected before either payload is allocated.
        if (memory.Length - memory.Position != expectedRemainingLength)
        {
            CryptographicOperations.ZeroMemory(expectedBootstrapHash);
            CryptographicOperations.ZeroMemory(expectedDatabaseHash);
            throw new InvalidDataException(
                "Sadržaj PRITABEX backupa je prekinut ili neispravan.");
        }

        var bootstrapBytes = ReadExactBytes(reader, bootstrapLength);
        var databaseBytes = ReadExactBytes(
            reader,
            checked((int)databaseLength));

        try
        {
            var actualBootstrapHash = SHA256.HashData(bootstrapBytes);
            var actualDatabaseHash = SHA256.HashData(databaseBytes);

            try
            {
                // FixedTimeEquals compares the full contents rather than stopping at the first
                // differing byte.
                if (!CryptographicOperations.FixedTimeEquals(
                        expectedBootstrapHash,
                        actualBootstrapHash) ||
                    !CryptographicOperations.FixedTimeEquals(
                        expectedDatabaseHash,
                        actualDatabaseHash))
                {
                    throw new InvalidDataException(
                        "Provjera sadržaja PRITABEX backupa nije uspjela.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(actualBootstrapHash);
                CryptographicOperations.ZeroMemory(actualDatabaseHash);
            }

            // The snapshot takes these arrays without copying, so the catch below zeroes them only
            // when validation or construction throws.
            return new PortableBackupSnapshot(
                accountId,
                createdAt,
                bootstrapBytes,
                databaseBytes);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bootstrapBytes);
            CryptographicOperations.ZeroMemory(databaseBytes);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBootstrapHash);
            CryptographicOperations.ZeroMemory(expectedDatabaseHash);
        }
    }

    /// <summary>
    /// Writes the fields Unprotect reads, in the same order, with the salt and the nonce each
    /// preceded by an int32 length. The returned bytes also serve as the AES-GCM associated data.
    /// </summary>
    private static byte[] CreateContainerHeader(
        byte[] salt,
        byte[] nonce,
        long ciphertextLength)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(
            memory,
            Encoding.UTF8,
            leaveOpen: true);

        writer.Write(ContainerMagic);
        writer.Write(ContainerVersion);

        writer.Write(KdfIdArgon2id);
        writer.Write(CipherIdAes256Gcm);

        writer.Write(ArgonMemorySizeKiB);
        writer.Write(ArgonPasses);
        writer.Write(ArgonParallelism);

        writer.Write(salt.Length);
        writer.Write(salt);

        writer.Write(nonce.Length);
        writer.Write(nonce);

        writer.Write(ciphertextLength);
        writer.Flush();

        return memory.ToArray();
    }

    private static void EnsureMagic(
        BinaryReader reader,
        byte[] expected,
        string errorMessage)
    {
        // At the end of the stream ReadBytes returns fewer bytes instead of throwing, so a short
        // input fails the comparison.
        var actual = reader.ReadBytes(expected.Length);

        if (!actual.AsSpan().SequenceEqual(expected))
        {
            throw new InvalidDataException(errorMessage);
        }
    }

    private static byte[] ReadExactVariableBytes(
        BinaryReader reader,
        int expectedLength,
        string fieldName)
    {
        // The int32 length prefix must equal the expected size; otherwise the field name goes into
        // the error message.
        var actualLength = reader.ReadInt32();

        if (actualLength != expectedLength)
        {
            throw new InvalidDataException(
                "PRITABEX backup sadrži neispravan " + fieldName + ".");
        }

        return ReadExactBytes(reader, expectedLength);
    }

    private static byte[] ReadExactBytes(
        BinaryReader reader,
        int length)
    {
        // ReadBytes returns a shorter array at end of stream, so this check turns truncation into
        // EndOfStreamException after zeroing the partial buffer.
        var buffer = reader.ReadBytes(length);

        if (buffer.Length != length)
        {
            CryptographicOperations.ZeroMemory(buffer);
            throw new EndOfStreamException("PRITABEX backup je prekinut.");
        }

        return buffer;
    }

    private static void ValidatePasswordForRestore(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length > 256)
        {
            throw new ArgumentException(
                "Backup lozinka nije ispravna.",
                nameof(password));
        }
    }
}

/// <summary>
/// An in-memory snapshot of the bootstrap and database files of a PRITABEX
/// vault. Dispose zeroes both buffers.
/// </summary>
public sealed class PortableBackupSnapshot : IDisposable
{
    /// <summary>
    /// 64 KiB for the bootstrap payload and 256 MiB (268,435,456 bytes) for the database; both
    /// arrays must also be non-empty.
    /// </summary>
    public const int MaximumBootstrapSizeBytes = 64 * 1024;
    public const int MaximumDatabaseSizeBytes = 256 * 1024 * 1024;

    private byte[]? _bootstrapBytes;
    private byte[]? _databaseBytes;

    /// <summary>
    /// The given arrays themselves are stored, not copies, so the caller's arrays are zeroed when
    /// the snapshot is disposed.
    /// </summary>
    public PortableBackupSnapshot(
        Guid accountId,
        DateTimeOffset createdAt,
        byte[] bootstrapBytes,
        byte[] databaseBytes)
    {
        if (accountId == Guid.Empty)
        {
            throw new ArgumentException(
                "Backup mora pripadati važećem računu.",
                nameof(accountId));
        }

        ArgumentNullException.ThrowIfNull(bootstrapBytes);
        ArgumentNullException.ThrowIfNull(databaseBytes);

        if (bootstrapBytes.Length <= 0 ||
            bootstrapBytes.Length > MaximumBootstrapSizeBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bootstrapBytes),
                "PRITABEX zaglavlje ima nepodržanu veličinu.");
        }

        if (databaseBytes.Length <= 0 ||
            databaseBytes.Length > MaximumDatabaseSizeBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(databaseBytes),
                "PRITABEX baza ima nepodržanu veličinu za backup.");
        }

        AccountId = accountId;
        CreatedAt = createdAt;
        _bootstrapBytes = bootstrapBytes;
        _databaseBytes = databaseBytes;
    }

    public Guid AccountId { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// Dispose clears both fields together, so after Dispose this is true and both accessors throw
    /// ObjectDisposedException.
    /// </summary>
    public bool IsDisposed => _bootstrapBytes is null || _databaseBytes is null;

    public ReadOnlyMemory<byte> BootstrapBytes
    {
        get
        {
            ObjectDisposedException.ThrowIf(_bootstrapBytes is null, this);
            return _bootstrapBytes;
        }
    }

    public ReadOnlyMemory<byte> DatabaseBytes
    {
        get
        {
            ObjectDisposedException.ThrowIf(_databaseBytes is null, this);
            return _databaseBytes;
        }
    }

    /// <summary>
    /// Zeroes each buffer before dropping it; a second call finds both fields null and does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_bootstrapBytes is not null)
        {
            CryptographicOperations.ZeroMemory(_bootstrapBytes);
            _bootstrapBytes = null;
        }

        if (_databaseBytes is not null)
        {
            CryptographicOperations.ZeroMemory(_databaseBytes);
            _databaseBytes = null;
        }
    }
}
