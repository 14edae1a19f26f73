/*
 * These are the records that a paired device and this host exchange during sync, plus a static
 * helper that derives AES-GCM keys from a P-256 Diffie-Hellman agreement run through HKDF and uses
 * them to seal and open transport envelopes. CreateIdentity produces base64 keys in the formats
 * that DeriveKey imports. DerivePairingKey salts the agreement with a 32-byte secret and an offer
 * id. DeriveSyncKey salts it with a hash of the device id and counter, so each counter gives a
 * different salt. Protect and Unprotect take the resulting 32-byte key and bind a caller-supplied
 * associated-data string into the GCM tag.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pritabex.Application.Vaults;

namespace Pritabex.Application.Sync;

public sealed record DeviceSyncRequest
{
    public required Guid DeviceId { get; init; }

    /// <summary>
    /// DeriveSyncKey rejects any value below 1, so a counter of 0 cannot produce a sync key.
    /// </summary>
    public required long Counter { get; init; }

    public required TransportEnvelope Payload { get; init; }
}

public sealed record DeviceSyncBatch
{
    public IReadOnlyList<EncryptedVaultRecord> Items { get; init; } = [];

    public IReadOnlyList<EncryptedVaultCategoryRecord> Categories { get; init; } = [];
}

public sealed record DeviceSyncResponsePayload
{
    public required long Counter { get; init; }

    public required DateTimeOffset SynchronizedAt { get; init; }

    public required DeviceSyncBatch Snapshot { get; init; }

    public int AppliedItems { get; init; }

    public int AppliedCategories { get; init; }
}

public sealed record DeviceSyncCompletion(
    TransportEnvelope Response,
    int AppliedItems,
    int AppliedCategories);

internal sealed record DeviceSyncState
{
    public int Version { get; init; } = 1;

    public required Guid ServerDeviceId { get; init; }

    public required string ServerPrivateKey { get; init; }

    public required string ServerPublicKey { get; init; }

    public IReadOnlyList<PairedDevice> Devices { get; init; } = [];
}

public static class DeviceSyncCryptography
{
    public const int SecretSizeBytes = 32;
    public const int KeySizeBytes = 32;
    public const int NonceSizeBytes = 12;
    public const int TagSizeBytes = 16;
    /// <summary>
    /// GCM ciphertext is as long as its plaintext, so this 16 MiB cap bounds plaintext in Protect
    /// and ciphertext in Unprotect alike.
    /// </summary>
    public const int MaximumPayloadBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The private key is exported as PKCS#8 and the public key as SubjectPublicKeyInfo, both
    /// base64. DeriveKey imports exactly these encodings.
    /// </summary>
    public static (string PrivateKey, string PublicKey) CreateIdentity()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (
            Convert.ToBase64String(key.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    public static byte[] DerivePairingKey(
        string privateKey,
        string peerPublicKey,
        string secret,
        Guid offerId)
    {
        // The secret must decode to exactly 32 bytes and becomes the HKDF salt. The offer id goes
        // into the info string, so the same secret used with two different offers gives two
        // different keys.
        var secretBytes = Decode(secret, SecretSizeBytes, nameof(secret));
        try
        {
            return DeriveKey(
                privateKey,
                peerPublicKey,
                secretBytes,
                $"PRITABEX-PAIR-V1|{offerId:D}");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    public static byte[] DeriveSyncKey(
        string privateKey,
        string peerPublicKey,
        Guid deviceId,
        long counter)
    {
        // An empty device id or a counter of 0 or less throws before any key material is decoded.
        if (deviceId == Guid.Empty || counter < 1)
        {
            throw new ArgumentException("Sync metadata is invalid.");
        }

        // The "D" format writes the hyphenated 36-character form, so device id X and counter 5
        // always hash the same text "X|5" into the 32-byte salt.
        var salt = SHA256.HashData(Encoding.UTF8.GetBytes($"{deviceId:D}|{counter}"));
        try
        {
            return DeriveKey(privateKey, peerPublicKey, salt, "PRITABEX-SYNC-V1");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    public static TransportEnvelope Protect(
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> plaintext,
        string associatedData)
    {
        if (key.Length != KeySizeBytes || plaintext.Length > MaximumPayloadBytes)
        {
            throw new ArgumentException("Transport payload is invalid.");
        }

        // A new random 12-byte nonce is drawn on every call and travels in the envelope, so
        // Unprotect reads it back from there and not from any shared state.
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];
        var authenticated = Encoding.UTF8.GetBytes(associatedData);

        try
        {
            using var gcm = new AesGcm(key, TagSizeBytes);
            gcm.Encrypt(nonce, plaintext, ciphertext, tag, authenticated);
            return new TransportEnvelope
            {
                Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(ciphertext),
                Tag = Convert.ToBase64String(tag)
            };
        }
        finally
        {
            // This clears only the local arrays. The base64 strings already placed in the returned
            // envelope keep their values.
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(authenticated);
        }
    }

    public static byte[] Unprotect(
        ReadOnlySpan<byte> key,
        TransportEnvelope envelope,
        string associatedData)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (key.Length != KeySizeBytes) throw new ArgumentException("Transport key must be 256 bits.", nameof(key));
        // The nonce and tag must decode to exactly 12 and 16 bytes. Otherwise Decode throws before
        // any decryption runs.
        var nonce = Decode(envelope.Nonce, NonceSizeBytes, nameof(envelope.Nonce));
        var tag = Decode(envelope.Tag, TagSizeBytes, nameof(envelope.Tag));
        var ciphertext = Decode(envelope.Ciphertext, null, nameof(envelope.Ciphertext));
        if (ciphertext.Length > MaximumPayloadBytes)
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            throw new CryptographicException("Transport payload is too large.");
        }

        var plaintext = new byte[ciphertext.Length];
        var authenticated = Encoding.UTF8.GetBytes(associatedData);
        try
        {
            using var gcm = new AesGcm(key, TagSizeBytes);
            // Decrypt throws if the key, nonce, tag, ciphertext or associated data differ from
            // what Protect used. The catch then wipes the partially written plaintext before
            // rethrowing.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, authenticated);
            // The returned plaintext buffer belongs to the caller and is not cleared here.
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
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(authenticated);
        }
    }

    private static byte[] DeriveKey(
        string privateKey,
        string peerPublicKey,
        ReadOnlySpan<byte> salt,
        string info)
    {
        var pkcs8 = Decode(privateKey, null, nameof(privateKey));
        var spki = Decode(peerPublicKey, null, nameof(peerPublicKey));
        byte[]? secret = null;
        var output = new byte[KeySizeBytes];
        var infoBytes = Encoding.UTF8.GetBytes(info);
        try
        {
            using var local = ECDiffieHellman.Create();
            local.ImportPkcs8PrivateKey(pkcs8, out var privateRead);
            // Requiring every decoded byte to be consumed rejects input that carries trailing data
            // after a valid key structure.
            if (privateRead != pkcs8.Length)
            {
                throw new CryptographicException("Invalid private key encoding.");
            }

            using var remote = ECDiffieHellman.Create();
            remote.ImportSubjectPublicKeyInfo(spki, out var publicRead);
            // A public key of any other size, for example a 384-bit key reporting KeySize 384, is
            // refused here.
            if (publicRead != spki.Length || remote.KeySize != 256)
            {
                throw new CryptographicException("Only P-256 device keys are supported.");
            }

            // For P-256 the raw agreement is 32 bytes. It is HKDF's input key material, and the
            // output length is fixed by the 32-byte output buffer.
            secret = local.DeriveRawSecretAgreement(remote.PublicKey);
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, output, salt, infoBytes);
            return output;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(output);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pkcs8);
            CryptographicOperations.ZeroMemory(spki);
            CryptographicOperations.ZeroMemory(infoBytes);
            if (secret is not null)
            {
                CryptographicOperations.ZeroMemory(secret);
            }
        }
    }

    /// <summary>
    /// Null, blank or over-32M-character strings are rejected before decoding. A full 16 MiB
    /// payload needs about 22.4 million base64 characters, which fits under this limit.
    /// </summary>
    private static byte[] Decode(string value, int? expectedLength, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32 * 1024 * 1024)
        {
            throw new CryptographicException($"Invalid {parameterName} encoding.");
        }

        try
        {
            var bytes = Convert.FromBase64String(value);
            if (expectedLength is not null && bytes.Length != expectedLength.Value)
            {
                // A wrong-length result is wiped first. This CryptographicException is not a
                // FormatException, so it passes the catch below unchanged.
                CryptographicOperations.ZeroMemory(bytes);
                throw new CryptographicException($"Invalid {parameterName} length.");
            }

            return bytes;
        }
        catch (FormatException error)
        {
            // Malformed base64 is rewrapped so that callers only ever see CryptographicException
            // from this method.
            throw new CryptographicException($"Invalid {parameterName} encoding.", error);
        }
    }
}
