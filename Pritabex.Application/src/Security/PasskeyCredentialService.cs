/*
 * Generates software P-256 ECDSA passkey items and builds WebAuthn assertion data for them.
 * CreateCredential requires ES256 among the requested algorithms, normalizes the relying-party ID,
 * creates a random credential ID and a fresh key pair, fills a PasskeyItem and runs Validate
 * before returning it. CreateAssertion validates a stored item, requires its relying-party ID to
 * match the request, builds 37-byte authenticator data and passes it to SignAssertion. Both paths
 * share Validate and NormalizeRelyingPartyId, and a stored relying-party ID must already be in
 * normalized form. Byte buffers holding key material or intermediate data are zeroed when an
 * operation fails.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pritabex.Domain;

namespace Pritabex.Application.Security;

/// <summary>
/// Creates software ES256 passkeys and signs WebAuthn assertions for them.
/// </summary>
public sealed partial class PasskeyCredentialService
{
    /// <summary>
    /// COSE identifier for ES256 (ECDSA over P-256 with SHA-256), the only algorithm
    /// CreateCredential accepts and Validate allows.
    /// </summary>
    public const int Es256Algorithm = -7;
    private const int CredentialIdLength = 32;
    private const int ClientDataHashLength = 32;
    /// <summary>
    /// Layout is a 32-byte SHA-256 of the RP ID, 1 flags byte and a 4-byte counter, with no
    /// attested credential data or extensions.
    /// </summary>
    private const int MinimumAuthenticatorDataLength = 37;
    private const int MaximumAuthenticatorDataLength = 16384;

    public PasskeyItem CreateCredential(
        string relyingPartyId,
        string relyingPartyName,
        ReadOnlySpan<byte> userHandle,
        string userName,
        string userDisplayName,
        IReadOnlyCollection<int> requestedAlgorithms)
    {
        ArgumentNullException.ThrowIfNull(requestedAlgorithms);
        ArgumentException.ThrowIfNullOrWhiteSpace(userName);
        // A non-empty list without -7, such as [-257], still throws here.
        if (!requestedAlgorithms.Contains(Es256Algorithm))
        {
            throw new NotSupportedException("Stranica ne podržava ES256, jedini passkey algoritam koji PRITABEX trenutno prihvata.");
        }

        // Trims, punycode-encodes and lowercases, so " Example.COM " is stored as "example.com",
        // the canonical form Validate later requires.
        var normalizedRelyingPartyId = NormalizeRelyingPartyId(relyingPartyId);
        var credentialId = RandomNumberGenerator.GetBytes(CredentialIdLength);
        // The item gets its own copy, and an empty or over-64-byte handle fails Validate.
        var userHandleBytes = userHandle.ToArray();

        // The key object is disposed at method end, so only the exported PKCS#8 and SPKI bytes
        // outlive it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = key.ExportPkcs8PrivateKey();
        var publicKey = key.ExportSubjectPublicKeyInfo();
        try
        {
            var item = new PasskeyItem
            {
                Title = string.IsNullOrWhiteSpace(relyingPartyName) ? normalizedRelyingPartyId : relyingPartyName.Trim(),
                RelyingPartyId = normalizedRelyingPartyId,
                RelyingPartyName = NullIfWhiteSpace(relyingPartyName),
                UserHandle = userHandleBytes,
                UserName = userName.Trim(),
                UserDisplayName = NullIfWhiteSpace(userDisplayName),
                CredentialId = credentialId,
                PrivateKeyPkcs8 = privateKey,
                PublicKeySpki = publicKey,
                CoseAlgorithm = Es256Algorithm,
                IsDiscoverable = true,
                Transports = [PasskeyTransport.Internal]
            };
            // Re-imports the private key and checks it against the public key and all size limits
            // before the item is handed out.
            Validate(item);
            return item;
        }
        catch
        {
            // Wipes the new key material and handle copy before rethrowing; on success, the
            // returned item owns these arrays.
            CryptographicOperations.ZeroMemory(privateKey);
            CryptographicOperations.ZeroMemory(publicKey);
            CryptographicOperations.ZeroMemory(userHandleBytes);
            throw;
        }
    }

    public PasskeyAssertionResult CreateAssertion(PasskeyItem item, string relyingPartyId, ReadOnlySpan<byte> clientDataHash)
    {
        Validate(item);
        var normalizedRelyingPartyId = NormalizeRelyingPartyId(relyingPartyId);
        // The request ID is normalized first, so "EXAMPLE.com" matches a stored "example.com",
        // while "login.example.com" does not.
        if (!string.Equals(item.RelyingPartyId, normalizedRelyingPartyId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Passkey ne pripada relying-party domeni iz zahtjeva.");
        }

        // Throws OverflowException at uint.MaxValue instead of wrapping the counter to zero.
        var signatureCount = checked(item.SignatureCount + 1u);
        var authenticatorData = new byte[MinimumAuthenticatorDataLength];
        var relyingPartyIdBytes = Encoding.UTF8.GetBytes(normalizedRelyingPartyId);
        try
        {
            SHA256.HashData(relyingPartyIdBytes, authenticatorData.AsSpan(0, 32));
            // Bits 0 and 2 are set, while the attested-data and extension bits stay clear to match
            // the 37-byte length.
            authenticatorData[32] = 0x05; // User present + user verified.
            // Bytes 33 to 36 hold the counter big-endian, so count 1 is written as 00 00 00 01.
            BinaryPrimitives.WriteUInt32BigEndian(authenticatorData.AsSpan(33, 4), signatureCount);

            // The result of SignAssertion supplies the updated item and signature returned
            // alongside this authenticator data.
            var signed = SignAssertion(item, authenticatorData, clientDataHash);
            return new PasskeyAssertionResult(signed.UpdatedItem, authenticatorData, signed.Signature);
        }
        catch
        {
            // Wiped only on failure, because on success the array goes to the caller.
            CryptographicOperations.ZeroMemory(authenticatorData);
            throw;
        }
        finally
        {
            // Runs on both paths, since the RP ID bytes are needed only for hashing.
            CryptographicOperations.ZeroMemory(relyingPartyIdBytes);
        }
    }

    /// <summary>
    /// Throws ArgumentException or NotSupportedException for any bad item and returns nothing on
    /// success.
    /// </summary>
    public static void Validate(PasskeyItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ValidateRelyingPartyId(item.RelyingPartyId);
        // Only UserName is trimmed before its 256-character check; the display and RP names are
        // measured as stored.
        if (string.IsNullOrWhiteSpace(item.UserName) ||
            item.UserName.Trim().Length > 256 ||
            item.UserDisplayName?.Length > 256 ||
            item.RelyingPartyName?.Length > 256)
        {
            throw new ArgumentException("Passkey korisnički i relying-party podaci nisu ispravni.", nameof(item));
        }

        // These property patterns also reject null arrays.
        if (item.UserHandle is not { Length: >= 1 and <= 64 } ||
            item.CredentialId is not { Length: >= 16 and <= 1024 } ||
            item.PrivateKeyPkcs8 is not { Length: >= 32 and <= 2048 } ||
            item.PublicKeySpki is not { Length: >= 64 and <= 1024 })
        {
            throw new ArgumentException("Passkey identifikator ili materijal ključa nema dozvoljenu veličinu.", nameof(item));
        }

        if (item.CoseAlgorithm != Es256Algorithm)
        {
            throw new NotSupportedException("PRITABEX trenutno podržava samo ES256 passkeys.");
        }

        // Allows at most five distinct transports and rejects undefined numeric enum values.
        if (item.Transports.Count > 5 ||
            item.Transports.Distinct().Count() != item.Transports.Count ||
            item.Transports.Any(transport => !Enum.IsDefined(transport)))
        {
            throw new ArgumentException("Passkey transporti nisu ispravni.", nameof(item));
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(item.PrivateKeyPkcs8, out var bytesRead);
            // Trailing bytes after the PKCS#8 structure, or a key size other than 256 bits, fail
            // here.
            if (bytesRead != item.PrivateKeyPkcs8.Length || key.KeySize != 256)
            {
                throw new ArgumentException("Passkey privatni ključ nije ispravan P-256 ključ.", nameof(item));
            }

            var derivedPublicKey = key.ExportSubjectPublicKeyInfo();
            try
            {
                // Any length or byte difference between the derived and stored SPKI fails the pair
                // check.
                if (!CryptographicOperations.FixedTimeEquals(derivedPublicKey, item.PublicKeySpki))
                {
                    throw new ArgumentException("Passkey javni i privatni ključ ne pripadaju istom paru.", nameof(item));
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(derivedPublicKey);
            }
        }
        catch (CryptographicException ex)
        {
            throw new ArgumentException("Passkey sadrži neispravan kriptografski ključ.", nameof(item), ex);
        }
    }

    private static void ValidateRelyingPartyId(string relyingPartyId)
    {
        var normalized = NormalizeRelyingPartyId(relyingPartyId);
        // A stored "Example.com" fails because normalization yields "example.com".
        if (!string.Equals(relyingPartyId, normalized, StringComparison.Ordinal))
        {
            throw new ArgumentException("Passkey relying-party ID mora biti kanonski IDN naziv domene.", nameof(relyingPartyId));
        }
    }

    internal static string NormalizeRelyingPartyId(string relyingPartyId)
    {
        if (string.IsNullOrWhiteSpace(relyingPartyId))
        {
            throw new ArgumentException("Passkey relying-party ID je obavezan.", nameof(relyingPartyId));
        }

        string normalized;
        try
        {
            // GetAscii throws ArgumentException on invalid labels, which is rewrapped with a
            // uniform message.
            normalized = new IdnMapping().GetAscii(relyingPartyId.Trim()).ToLowerInvariant();
        }
        catch (ArgumentException ex)
        {
            throw new ArgumentException("Passkey relying-party ID mora biti ispravan naziv domene.", nameof(relyingPartyId), ex);
        }

        if (normalized.Length > 253 ||
            normalized.Contains('/') ||
            normalized.Contains(':') ||
            normalized.StartsWith('.') ||
            normalized.EndsWith('.') ||
            Uri.CheckHostName(normalized) != UriHostNameType.Dns)
        {
            throw new ArgumentException("Passkey relying-party ID mora biti ispravan naziv domene.", nameof(relyingPartyId));
        }

        return normalized;
    }

    /// <summary>
    /// Blank input becomes null, and other input is returned trimmed.
    /// </summary>
    private static string? NullIfWhiteSpace(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return null;
    }
}
