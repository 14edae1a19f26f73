/*
 * Wraps a 32-byte vault key under either a password-derived key or a random recovery key, and
 * encrypts per-record vault payloads under HKDF subkeys of that vault key. New password envelopes
 * use Argon2id, and PBKDF2 envelopes are only read. Every path ends in ProtectPayload or
 * UnprotectPayload, which run AES-256-GCM with a fresh 12-byte random nonce and base64-encode the
 * nonce, ciphertext and tag. The associated data strings carry the account id and purpose, and
 * password envelopes also carry the KDF name and cost parameters, so decryption must rebuild
 * byte-identical strings. The class keeps no state beyond its constants, and temporary key, salt
 * and buffer arrays are zeroed in finally or catch blocks.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pritabex.Security;

/// <summary>
/// Protects vault key material with AES-256-GCM and binds every envelope to its account and purpose.
/// </summary>
/// <remarks>
/// Stores must persist the returned salt, envelope, and key derivation parameters. Tampering with an
/// envelope, account identifier, purpose, or ciphertext causes authenticated decryption to fail.
/// </remarks>
public sealed class VaultKeyProtector
{
    /// <summary>
    /// Every key this class accepts or creates must be exactly 32 bytes: vault keys, password keys,
    /// recovery keys and HKDF subkeys.
    /// </summary>
    public const int KeySizeBytes = 32;
    public const int PasswordSaltSizeBytes = 16;
    public const int NonceSizeBytes = 12;
    public const int TagSizeBytes = 16;
    /// <summary>
    /// Argon2id cost is 65536 KiB (64 MiB), 3 passes and 1 lane. UnprotectArgon2 accepts only these
    /// exact values, so changing any of them stops existing Argon2id envelopes from decrypting and
    /// makes NeedsPasswordProtectionUpgrade return true for them.
    /// </summary>
    public const int ArgonMemorySizeKiB = 65536;
    public const int ArgonPasses = 3;
    public const int ArgonParallelism = 1;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes caps the plaintext in ProtectPayload and sets the base64
    /// length bound in UnprotectPayload.
    /// </summary>
    public const int MaxPayloadSizeBytes = 16 * 1024 * 1024;
    private const string EncryptionAlgorithm = "AES-256-GCM";
    private const string CurrentPasswordKdf = "ARGON2ID-1.3";
    /// <summary>
    /// The PBKDF2 format is only ever decrypted, and only with exactly 600,000 iterations;
    /// ProtectWithPassword never writes it.
    /// </summary>
    private const string LegacyPasswordKdf = "PBKDF2-HMAC-SHA256";
    private const int LegacyPasswordIterations = 600_000;

    /// <summary>
    /// Encrypts a vault key with a salted Argon2id password key for the specified account.
    /// </summary>
    /// <param name="vaultKey">The generated 256-bit vault key.</param>
    /// <param name="password">The master password supplied by the user.</param>
    /// <param name="accountId">Account identifier used as authenticated metadata.</param>
    /// <returns>Salt and AES-GCM envelope values that may be safely stored by the backend.</returns>
    public PasswordProtectedKey ProtectWithPassword(ReadOnlySpan<byte> vaultKey, string password, Guid accountId)
    {
        ArgumentNullException.ThrowIfNull(password);
        ValidateVaultKey(vaultKey);

        // A fresh random 16-byte salt per call gives a different password key each time, even for
        // the same password.
        byte[] salt = RandomNumberGenerator.GetBytes(PasswordSaltSizeBytes);
        byte[] passwordKey = new byte[KeySizeBytes];
        try
        {
            Argon2idKeyDerivation.Derive(password, salt, passwordKey, ArgonMemorySizeKiB, ArgonPasses, ArgonParallelism);
            // For the Argon2id format the Iterations field holds the pass count (3), while legacy
            // envelopes store the PBKDF2 iteration count there.
            return new PasswordProtectedKey
            {
                Kdf = CurrentPasswordKdf,
                Iterations = ArgonPasses,
                MemorySizeKiB = ArgonMemorySizeKiB,
                Parallelism = ArgonParallelism,
                Salt = Convert.ToBase64String(salt),
                Envelope = ProtectPayload(
                    passwordKey,
                    vaultKey,
                    CreatePasswordAssociatedData(
                        accountId,
                        CurrentPasswordKdf,
                        ArgonMemorySizeKiB,
                        ArgonPasses,
                        ArgonParallelism))
            };
        }
        finally
        {
            // The salt was already copied into a base64 string, so zeroing the array leaves the
            // returned Salt intact.
            CryptographicOperations.ZeroMemory(passwordKey);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Decrypts a vault key from a password protection envelope.
    /// </summary>
    public byte[] UnprotectWithPassword(PasswordProtectedKey protectedKey, string password, Guid accountId)
    {
        ArgumentNullException.ThrowIfNull(protectedKey);
        ArgumentNullException.ThrowIfNull(password);

        // The switch matches Kdf exactly and case-sensitively against the two constants; a null or
        // any other value reaches the throwing arm.
        return protectedKey.Kdf switch
        {
            CurrentPasswordKdf => UnprotectArgon2(protectedKey, password, accountId),
            LegacyPasswordKdf => UnprotectLegacyPbkdf2(protectedKey, password, accountId),
            _ => throw new CryptographicException("Unsupported password protection format.")
        };
    }

    /// <summary>
    /// Returns true for any envelope that is not Argon2id with exactly the current parameters, for
    /// example every PBKDF2 envelope. An envelope produced by ProtectWithPassword returns false.
    /// </summary>
    public bool NeedsPasswordProtectionUpgrade(PasswordProtectedKey protectedKey)
    {
        ArgumentNullException.ThrowIfNull(protectedKey);
        return !string.Equals(protectedKey.Kdf, CurrentPasswordKdf, StringComparison.Ordinal)
            || protectedKey.Iterations != ArgonPasses
            || protectedKey.MemorySizeKiB != ArgonMemorySizeKiB
            || protectedKey.Parallelism != ArgonParallelism;
    }

    private byte[] UnprotectArgon2(PasswordProtectedKey protectedKey, string password, Guid accountId)
    {
        // The parameters are checked before any derivation, so stored values cannot pick a
        // different memory, pass or lane count.
        if (protectedKey.Iterations != ArgonPasses
            || protectedKey.MemorySizeKiB != ArgonMemorySizeKiB
            || protectedKey.Parallelism != ArgonParallelism)
        {
            throw new CryptographicException("Unsupported Argon2id parameters.");
        }
        byte[] salt = DecodeAndValidateSalt(protectedKey.Salt);
        byte[] passwordKey = new byte[KeySizeBytes];
        try
        {
            Argon2idKeyDerivation.Derive(
                password,
                salt,
                passwordKey,
                protectedKey.MemorySizeKiB,
                protectedKey.Iterations,
                protectedKey.Parallelism);
            // After the check the stored parameters equal the constants, so this rebuilds the same
            // associated data bytes that ProtectWithPassword authenticated.
            return UnprotectPayload(
                passwordKey,
                protectedKey.Envelope,
                CreatePasswordAssociatedData(
                    accountId,
                    protectedKey.Kdf,
                    protectedKey.MemorySizeKiB,
                    protectedKey.Iterations,
                    protectedKey.Parallelism));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    private byte[] UnprotectLegacyPbkdf2(PasswordProtectedKey protectedKey, string password, Guid accountId)
    {
        if (protectedKey.Iterations != LegacyPasswordIterations)
        {
            throw new CryptographicException("Unsupported legacy password protection parameters.");
        }

        byte[] salt = DecodeAndValidateSalt(protectedKey.Salt);
        byte[] passwordKey = new byte[KeySizeBytes];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(
                password.AsSpan(),
                salt,
                passwordKey,
                LegacyPasswordIterations,
                HashAlgorithmName.SHA256);
            // Legacy envelopes authenticate only the plain purpose "vault-key:password", with no
            // KDF name or parameters, unlike the current format.
            return UnprotectPayload(passwordKey, protectedKey.Envelope, CreateAssociatedData(accountId, "vault-key:password"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// Decoding errors become CryptographicException so callers see one exception type. A salt of
    /// the wrong length is zeroed before the throw, and only exactly 16 decoded bytes pass.
    /// </summary>
    private static byte[] DecodeAndValidateSalt(string encodedSalt)
    {
        try
        {
            byte[] salt = Convert.FromBase64String(encodedSalt);
            if (salt.Length != PasswordSaltSizeBytes)
            {
                CryptographicOperations.ZeroMemory(salt);
                throw new CryptographicException("Invalid password salt.");
            }

            return salt;
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("Invalid password salt.", exception);
        }
    }

    /// <summary>
    /// Encrypts a vault key with a newly generated recovery code for the specified account.
    /// </summary>
    /// <returns>The AES-GCM envelope and a human-formatted recovery code to display once.</returns>
    public RecoveryProtectionResult ProtectWithNewRecoveryCode(ReadOnlySpan<byte> vaultKey, Guid accountId)
    {
        ValidateVaultKey(vaultKey);

        // The recovery key is 32 random bytes that exist only here and inside the returned code.
        // The array is zeroed once the code string has been built.
        byte[] recoveryKey = RandomNumberGenerator.GetBytes(KeySizeBytes);
        try
        {
            // The recovery code is the key itself written in hex, so anyone holding the code and
            // the envelope can recover the vault key.
            return new RecoveryProtectionResult(
                ProtectPayload(recoveryKey, vaultKey, CreateAssociatedData(accountId, "vault-key:recovery")),
                FormatRecoveryCode(recoveryKey));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(recoveryKey);
        }
    }

    /// <summary>
    /// Encrypts arbitrary vault material with a purpose-specific subkey derived with HKDF.
    /// The purpose is also bound into the AES-GCM associated data.
    /// </summary>
    public ProtectedPayload ProtectVaultPayload(
        ReadOnlySpan<byte> vaultKey,
        ReadOnlySpan<byte> plaintext,
        Guid accountId,
        string purpose)
    {
        // DeriveVaultSubkey checks the vault key length and the purpose, so bad input throws
        // before any encryption happens.
        byte[] subkey = DeriveVaultSubkey(vaultKey, accountId, purpose);
        try
        {
            // The purpose changes both the subkey and the associated data, so decrypting with a
            // different purpose or account fails authentication.
            return ProtectPayload(subkey, plaintext, CreateVaultPayloadAssociatedData(accountId, purpose));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(subkey);
        }
    }

    public byte[] UnprotectVaultPayload(
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload payload,
        Guid accountId,
        string purpose)
    {
        // The accountId and purpose must equal those used in ProtectVaultPayload, or the derived
        // subkey and associated data will not match.
        byte[] subkey = DeriveVaultSubkey(vaultKey, accountId, purpose);
        try
        {
            return UnprotectPayload(subkey, payload, CreateVaultPayloadAssociatedData(accountId, purpose));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(subkey);
        }
    }

    /// <summary>Protects a vault artifact inside a typed record context.</summary>
    public ProtectedPayload ProtectRecord(
        ReadOnlySpan<byte> vaultKey,
        ReadOnlySpan<byte> plaintext,
        VaultRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // ToPurpose validates the context and includes the revision and schema in the purpose. A
        // payload protected at revision 3 therefore fails to decrypt when the context says
        // revision 4.
        return ProtectVaultPayload(vaultKey, plaintext, context.AccountId, context.ToPurpose());
    }

    public byte[] UnprotectRecord(
        ReadOnlySpan<byte> vaultKey,
        ProtectedPayload payload,
        VaultRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return UnprotectVaultPayload(vaultKey, payload, context.AccountId, context.ToPurpose());
    }

    /// <summary>
    /// Decrypts a vault key from a recovery envelope using a normalized recovery code.
    /// </summary>
    public byte[] UnprotectWithRecoveryCode(ProtectedPayload envelope, string recoveryCode, Guid accountId)
    {
        ArgumentNullException.ThrowIfNull(recoveryCode);
        // A malformed code throws FormatException from parsing. A well-formed but wrong code
        // instead fails AES-GCM authentication with a CryptographicException.
        byte[] recoveryKey = ParseRecoveryCode(recoveryCode);
        try
        {
            return UnprotectPayload(recoveryKey, envelope, CreateAssociatedData(accountId, "vault-key:recovery"));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(recoveryKey);
        }
    }

    /// <summary>
    /// Encrypts bytes with AES-256-GCM directly under a 256-bit key and additional authenticated data.
    /// </summary>
    public ProtectedPayload ProtectPayload(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        ValidateEncryptionKey(key);
        // An empty plaintext is allowed; the ciphertext is then empty, but the tag still
        // authenticates the associated data.
        if (plaintext.Length > MaxPayloadSizeBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(plaintext), "Encrypted payload is too large.");
        }

        // Each encryption draws a fresh random 96-bit nonce, because GCM must never reuse a nonce
        // under the same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagSizeBytes];
        try
        {
            using var aesGcm = new AesGcm(key, TagSizeBytes);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            return new ProtectedPayload
            {
                Algorithm = EncryptionAlgorithm,
                Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(ciphertext),
                Tag = Convert.ToBase64String(tag)
            };
        }
        finally
        {
            // The returned base64 strings are separate copies, so zeroing these arrays does not
            // affect the result.
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// Verifies and decrypts an AES-256-GCM payload. The supplied associated data must match byte-for-byte.
    /// </summary>
    public byte[] UnprotectPayload(ReadOnlySpan<byte> key, ProtectedPayload payload, ReadOnlySpan<byte> associatedData)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ValidateEncryptionKey(key);

        // The comparison is ordinal and exact, so any algorithm label other than "AES-256-GCM" is
        // rejected before decoding.
        if (!string.Equals(payload.Algorithm, EncryptionAlgorithm, StringComparison.Ordinal))
        {
            throw new CryptographicException("Unsupported encrypted payload format.");
        }

        // Bounds the base64 length before decoding to limit allocation: (16,777,216 + 2) / 3 * 4 =
        // 22,369,624, plus 4 gives 22,369,628 characters. Genuine nonce and tag strings are 16 and
        // 24 characters, well under the 64 cap.
        int maxCiphertextLength = (MaxPayloadSizeBytes + 2) / 3 * 4 + 4;
        if (payload.Nonce.Length > 64 || payload.Tag.Length > 64 || payload.Ciphertext.Length > maxCiphertextLength)
        {
            throw new CryptographicException("Encrypted payload exceeds supported limits.");
        }

        byte[] nonce;
        byte[] ciphertext;
        byte[] tag;
        try
        {
            nonce = Convert.FromBase64String(payload.Nonce);
            ciphertext = Convert.FromBase64String(payload.Ciphertext);
            tag = Convert.FromBase64String(payload.Tag);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("Invalid encrypted payload encoding.", exception);
        }

        // Only the nonce and tag lengths are fixed; the ciphertext may be any length, including
        // zero.
        if (nonce.Length != NonceSizeBytes || tag.Length != TagSizeBytes)
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
            throw new CryptographicException("Invalid encrypted payload.");
        }

        // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
        byte[] plaintext = new byte[ciphertext.Length];
        try
        {
            using var aesGcm = new AesGcm(key, TagSizeBytes);
            // Decrypt throws if the key, nonce, ciphertext, tag or associated data differ from
            // encryption. On failure the catch zeroes the buffer before rethrowing; on success the
            // caller owns the returned plaintext.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            return plaintext;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    /// <summary>
    /// The result has the form "pritabex:v1:&lt;account GUID, D format&gt;:&lt;purpose&gt;" in
    /// UTF-8. Decryption needs these bytes to match exactly.
    /// </summary>
    public static byte[] CreateAssociatedData(Guid accountId, string purpose)
    {
        // For example, the purpose "vault-key:recovery" yields
        // "pritabex:v1:<guid>:vault-key:recovery". Changing this format breaks decryption of every
        // envelope built with it.
        return Encoding.UTF8.GetBytes($"pritabex:v1:{accountId:D}:{purpose}");
    }

    private static byte[] CreatePasswordAssociatedData(
        Guid accountId,
        string kdf,
        int memorySizeKiB,
        int passes,
        int parallelism)
    {
        // For the current constants the purpose becomes
        // "vault-key:password:ARGON2ID-1.3:m=65536:t=3:p=1".
        return CreateAssociatedData(accountId, $"vault-key:password:{kdf}:m={memorySizeKiB}:t={passes}:p={parallelism}");
    }

    private static byte[] CreateVaultPayloadAssociatedData(Guid accountId, string purpose)
    {
        // The v2 prefix and the "vault-payload" segment keep record associated data distinct from
        // the v1 key-envelope strings, even for identical purpose text.
        return Encoding.UTF8.GetBytes($"pritabex:v2:{accountId:D}:vault-payload:{purpose}");
    }

    private static byte[] DeriveVaultSubkey(
        ReadOnlySpan<byte> vaultKey,
        Guid accountId,
        string purpose)
    {
        ValidateVaultKey(vaultKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // The purpose must be non-blank and at most 256 characters, checked by string length.
        if (purpose.Length > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(purpose), "Purpose is too long.");
        }

        byte[] subkey = new byte[KeySizeBytes];
        // The salt is the GUID's 16-byte ToByteArray layout, so an account always gets the same
        // salt. Switching to another byte form would change every subkey.
        byte[] salt = accountId.ToByteArray();
        byte[] info = Encoding.UTF8.GetBytes("pritabex:v2:subkey:" + purpose);
        try
        {
            // HKDF-SHA256 extracts with the account salt and expands with a purpose-bound info
            // string, giving each purpose its own key.
            HKDF.DeriveKey(HashAlgorithmName.SHA256, vaultKey, subkey, salt, info);
            return subkey;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(subkey);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(info);
        }
    }

    private static string FormatRecoveryCode(ReadOnlySpan<byte> recoveryKey)
    {
        string hex = Convert.ToHexString(recoveryKey);
        // 32 bytes become 64 uppercase hex digits, then 16 groups of four joined by 15 hyphens, 79
        // characters in all.
        return string.Join('-', Enumerable.Range(0, hex.Length / 4).Select(index => hex.Substring(index * 4, 4)));
    }

    private static byte[] ParseRecoveryCode(string recoveryCode)
    {
        // Whitespace and hyphens are dropped anywhere in the input, so grouping and letter case do
        // not matter when parsing.
        char[] characters = recoveryCode
            .Where(character => !(character is '\t' or '\n' or '\r' or ' ' or '-'))
            .ToArray();

        if (characters.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new FormatException("Invalid recovery code characters.");
        }

        string hex = new string(characters);
        // Exactly 64 hex digits are required, which decode to a 32-byte key.
        if (hex.Length != KeySizeBytes * 2)
        {
            throw new FormatException("Invalid recovery code length.");
        }

        return Convert.FromHexString(hex);
    }

    private static void ValidateVaultKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySizeBytes)
        {
            throw new ArgumentException("Vault key must be 256 bits.", nameof(key));
        }
    }

    private static void ValidateEncryptionKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySizeBytes)
        {
            throw new ArgumentException("Encryption key must be 256 bits.", nameof(key));
        }
    }
}

/// <summary>
/// Every field except AccountId goes into the purpose string; AccountId also feeds the HKDF salt
/// and the associated data.
/// </summary>
public sealed record VaultRecordContext(
    Guid AccountId,
    Guid ItemId,
    string ItemType,
    long Revision,
    int SchemaVersion = 1)
{
    public string ToPurpose()
    {
        // Empty GUIDs are rejected here, so ProtectRecord and UnprotectRecord fail before any key
        // derivation.
        if (AccountId == Guid.Empty || ItemId == Guid.Empty)
        {
            throw new ArgumentException("Account and item identifiers are required.");
        }
        // ItemType is capped at 64 characters. With 19-digit revisions and 10-digit schemas the
        // purpose is at most 160 characters, below DeriveVaultSubkey's 256 limit.
        if (string.IsNullOrWhiteSpace(ItemType) || ItemType.Length > 64)
        {
            throw new ArgumentException("Item type is invalid.", nameof(ItemType));
        }
        // Zero or negative values throw; the exception names Revision even when only SchemaVersion
        // is at fault.
        if (Revision < 1 || SchemaVersion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(Revision), "Revision and schema version must be positive.");
        }
        return $"record:{ItemId:D}:type:{ItemType}:revision:{Revision}:schema:{SchemaVersion}";
    }
}
