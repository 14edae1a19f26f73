/*
 * Wraps each account's vault key with an RSA key held by the platform key storage provider under a
 * forced high-protection UI policy. ProtectVaultKeyAsync replaces any existing key for the
 * account, creates a non-exportable 2048-bit decrypt-only key, and returns the OAEP-SHA256
 * ciphertext. UnprotectVaultKeyAsync reopens the same key by name and decrypts, which prompts the
 * user. Keys are found only by the name derived from the account id, so protect must run before
 * unprotect, and DeleteKeyAsync removes the key. The crypto work runs synchronously and is handed
 * back as completed tasks, while CheckAvailabilityAsync maps the OS consent-verifier state to a
 * flag and a message.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Security.Credentials.UI;
using Pritabex.Application.Accounts;
using Pritabex.Security;

namespace Pritabex.App.Services;

/// <summary>
/// Creates a per-account OAEP RSA key in a TPM provider. Every decrypt call
/// is explicitly user-verified by Windows Hello.
/// </summary>
public sealed class WindowsHelloKeyProvider(Func<nint> windowHandleProvider)
    : IWindowsHelloKeyProvider
{
    /// <summary>
    /// Create, Exists and Open all go through this one provider, so a key made here is looked up
    /// only here.
    /// </summary>
    private const string ProviderName = "Microsoft Platform Crypto Provider";
    /// <summary>
    /// A 2048-bit modulus yields 256-byte ciphertext, which falls inside the 128 to 1024 byte range
    /// UnprotectVaultKeyAsync accepts.
    /// </summary>
    private const int RsaKeySizeBits = 2048;

    private static readonly CngProvider PlatformProvider = new(ProviderName);

    public string ProviderId => "WINDOWS-HELLO-TPM-CNG-RSA-OAEP-SHA256-V2";

    public async Task<WindowsHelloAvailability> CheckAvailabilityAsync(
        CancellationToken cancellationToken = default
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        // Build 17763 is Windows 10 version 1809; older systems are reported unavailable without
        // querying the verifier.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return new WindowsHelloAvailability(
                false,
                "Windows Hello zahtijeva Windows 10 verziju 1809 ili noviju."
            );
        }

        UserConsentVerifierAvailability availability =
            await UserConsentVerifier.CheckAvailabilityAsync();
        // Checked again after the await so a cancellation raised while the OS query ran is still
        // honoured.
        cancellationToken.ThrowIfCancellationRequested();
        return availability switch
        {
            UserConsentVerifierAvailability.Available =>
                new WindowsHelloAvailability(true, "Windows Hello je spreman."),
            UserConsentVerifierAvailability.DeviceNotPresent =>
                new WindowsHelloAvailability(
                    false,
                    "Windows Hello uređaj nije pronađen."
                ),
            UserConsentVerifierAvailability.NotConfiguredForUser =>
                new WindowsHelloAvailability(
                    false,
                    "Prvo postavite Windows Hello PIN ili biometriju u Windows postavkama."
                ),
            UserConsentVerifierAvailability.DisabledByPolicy =>
                new WindowsHelloAvailability(
                    false,
                    "Windows Hello je onemogućen pravilima ovog računara."
                ),
            UserConsentVerifierAvailability.DeviceBusy =>
                new WindowsHelloAvailability(
                    false,
                    "Windows Hello je trenutno zauzet. Pokušajte ponovo."
                ),
            _ => new WindowsHelloAvailability(
                false,
                "Windows Hello trenutno nije dostupan."
            ),
        };
    }

    public Task<byte[]> ProtectVaultKeyAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        // The key length must equal VaultKeyProtector.KeySizeBytes exactly, and an empty account
        // id is refused because every such call would map to one shared key name.
        if (accountId == Guid.Empty || vaultKey.Length != VaultKeyProtector.KeySizeBytes)
        {
            throw new ArgumentException(
                "Windows Hello zahtjev sadrži neispravan ključ trezora."
            );
        }

        string keyName = CreateKeyName(accountId);
        // Removing any existing key first lets CngKey.Create succeed under the same name, and it
        // makes earlier ciphertext for this account undecryptable.
        DeleteExistingKey(keyName);
        try
        {
            CngKeyCreationParameters parameters = new()
            {
                Provider = PlatformProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Decryption,
                ParentWindowHandle = windowHandleProvider(),
                UIPolicy = new CngUIPolicy(
                    CngUIProtectionLevels.ForceHighProtection,
                    "PRITABEX Windows Hello",
                    "PRITABEX ključ trezora",
                    "Potvrdite identitet da biste uključili Windows Hello otključavanje."
                ),
            };
            // The provider's Length property takes the modulus size in bits as the four bytes of
            // an int.
            parameters.Parameters.Add(new CngProperty(
                "Length",
                BitConverter.GetBytes(RsaKeySizeBits),
                CngPropertyOptions.None
            ));
            using CngKey key = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
            using RSACng rsa = new(key);
            // Encrypt needs an array, so the key is copied; the finally block zeroes that copy
            // whether encryption succeeds or throws.
            byte[] value = vaultKey.ToArray();
            try
            {
                return Task.FromResult(
                    rsa.Encrypt(value, RSAEncryptionPadding.OaepSHA256)
                );
            }
            finally
            {
                CryptographicOperations.ZeroMemory(value);
            }
        }
        catch (CryptographicException exception)
        {
            // Any CNG failure during create or encrypt is rethrown with a user-facing message and
            // the original kept as the inner exception; the earlier ArgumentException is not
            // caught here.
            throw new CryptographicException(
                "Windows nije uspio kreirati TPM ključ za PRITABEX. Provjerite Windows Hello PIN i TPM pa pokušajte ponovo.",
                exception
            );
        }
    }

    public Task<byte[]> UnprotectVaultKeyAsync(
        Guid accountId,
        ReadOnlyMemory<byte> protectedVaultKey,
        CancellationToken cancellationToken = default
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        // Malformed input is rejected before the provider is touched; 256-byte ciphertext from a
        // 2048-bit key passes.
        if (
            accountId == Guid.Empty
            || protectedVaultKey.Length is < 128 or > 1024
        ) {
            throw new CryptographicException("Windows Hello zapis nije ispravan.");
        }
        string keyName = CreateKeyName(accountId);
        try
        {
            // A missing key throws a distinct message, which the catch filter below lets through
            // unchanged.
            if (!CngKey.Exists(keyName, PlatformProvider))
            {
                throw new CryptographicException(
                    "Windows Hello ključ više ne postoji na ovom uređaju."
                );
            }
            using CngKey key = CngKey.Open(keyName, PlatformProvider);
            // Sets the owner window for the consent prompt before Decrypt asks for user
            // verification.
            key.ParentWindowHandle = windowHandleProvider();
            using RSACng rsa = new(key);
            // The ciphertext copy is zeroed in the finally block regardless of the decrypt
            // outcome.
            byte[] value = protectedVaultKey.ToArray();
            try
            {
                return Task.FromResult(
                    rsa.Decrypt(value, RSAEncryptionPadding.OaepSHA256)
                );
            }
            finally
            {
                CryptographicOperations.ZeroMemory(value);
            }
        }
        catch (CryptographicException exception)
            when (!string.Equals(
                exception.Message,
                "Windows Hello ključ više ne postoji na ovom uređaju.",
                StringComparison.Ordinal
            ))
        {
            throw new CryptographicException(
                "Windows Hello potvrda ili pristup TPM ključu nije uspio.",
                exception
            );
        }
    }

    /// <summary>
    /// No account-id validation happens here; a missing key makes this a no-op.
    /// </summary>
    public Task DeleteKeyAsync(
        Guid accountId,
        CancellationToken cancellationToken = default
    ) {
        cancellationToken.ThrowIfCancellationRequested();
        DeleteExistingKey(CreateKeyName(accountId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checking Exists first lets callers delete unconditionally without handling a not-found
    /// error.
    /// </summary>
    private static void DeleteExistingKey(string keyName)
    {
        if (!CngKey.Exists(keyName, PlatformProvider))
        {
            return;
        }
        using CngKey key = CngKey.Open(keyName, PlatformProvider);
        key.Delete();
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens, so each account maps to one
    /// fixed key name.
    /// </summary>
    private static string CreateKeyName(Guid accountId) =>
        $"PRITABEX-VaultUnlock-{accountId:N}";
}
