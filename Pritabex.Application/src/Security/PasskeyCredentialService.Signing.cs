using System.Security.Cryptography;
using Pritabex.Domain;

namespace Pritabex.Application.Security;

public sealed partial class PasskeyCredentialService
{
    /// <summary>
    /// Signs authenticatorData || clientDataHash with the item's P-256 key (ES256, DER signature
    /// as WebAuthn expects) and returns the item with the counter and last-used time advanced.
    /// </summary>
    private static PasskeySignatureResult SignAssertion(PasskeyItem item, byte[] authenticatorData, ReadOnlySpan<byte> clientDataHash)
    {
        if (clientDataHash.Length != ClientDataHashLength ||
            authenticatorData.Length is < MinimumAuthenticatorDataLength or > MaximumAuthenticatorDataLength)
        {
            throw new ArgumentException("Passkey zahtjev za potpis nije ispravan.");
        }

        var signedData = new byte[authenticatorData.Length + clientDataHash.Length];
        try
        {
            authenticatorData.CopyTo(signedData, 0);
            clientDataHash.CopyTo(signedData.AsSpan(authenticatorData.Length));
            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(item.PrivateKeyPkcs8, out _);
            var signature = key.SignData(signedData, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            var updated = item with
            {
                SignatureCount = checked(item.SignatureCount + 1u),
                LastUsedAt = DateTimeOffset.UtcNow
            };
            return new PasskeySignatureResult(updated, signature);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signedData);
        }
    }
}
