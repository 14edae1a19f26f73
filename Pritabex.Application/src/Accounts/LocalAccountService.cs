/*
 * Manages a single local account: it creates it, unlocks it with a master password, a recovery
 * code or Windows Hello, and keeps its encrypted profile, preferences and two-factor settings.
 * Every path first gets the raw vault key, either by opening a protected key envelope through
 * VaultKeyProtector or by copying it from an unlocked LocalAccountSession. It then uses that key
 * to decrypt or re-encrypt the data that ILocalAccountStore persists. Methods that return a
 * session hand their key buffer to it, and every other temporary key, plaintext and hash input is
 * zeroed in a finally or catch block. Unlock and recovery also move older documents to format
 * version 2, and unlock with a password checks the second factor only after the key has opened.
 */
using System;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text.Json;
using Pritabex.Security;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Pritabex.Application.Accounts;

/// <summary>
/// A method that receives a session never uses the session's buffer directly: it calls CopyVaultKey
/// and zeroes the copy itself. UnlockAsync, RecoverAsync, RegisterAsync and
/// UnlockWithWindowsHelloAsync give their freshly derived key to the new session without zeroing it
/// on success.
/// </summary>
public sealed class LocalAccountService
{
    private readonly ILocalAccountStore store;
    private readonly VaultKeyProtector keyProtector;
    /// <summary>
    /// Null means no Windows Hello support: status reports it unavailable, and enable and unlock
    /// throw InvalidOperationException.
    /// </summary>
    private readonly IWindowsHelloKeyProvider? windowsHelloKeyProvider;
    private readonly TotpService totpService;
    /// <summary>
    /// Purpose label passed with the account id when two-factor settings are encrypted and
    /// decrypted, so the payload is tied to this use.
    /// </summary>
    private const string TwoFactorPurpose = "two-factor-settings";
    /// <summary>
    /// Number of two-factor recovery codes that BeginTwoFactorEnrollment generates in one
    /// enrollment.
    /// </summary>
    private const int RecoveryCodeCount = 10;

    public LocalAccountService(
        ILocalAccountStore store,
        VaultKeyProtector keyProtector,
        TotpService? totpService = null,
        IWindowsHelloKeyProvider? windowsHelloKeyProvider = null)
    {
        this.store = store;
        this.keyProtector = keyProtector;
        this.windowsHelloKeyProvider = windowsHelloKeyProvider;
        // A TotpService is created when none is injected, so totpService is never null after
        // construction.
        this.totpService = totpService ?? new TotpService();
    }

    public Task<bool> ExistsAsync(CancellationToken cancellationToken = default)
    {
        return store.ExistsAsync(cancellationToken);
    }

    /// <summary>
    /// LoadRequiredDocumentAsync runs before the provider check, so this throws when no account
    /// exists even if Windows Hello is absent.
    /// </summary>
    public async Task<WindowsHelloStatus> GetWindowsHelloStatusAsync(CancellationToken cancellationToken = default)
    {
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        var binding = await store.LoadWindowsHelloBindingAsync(cancellationToken).ConfigureAwait(false);
        if (windowsHelloKeyProvider is null)
        {
            return new WindowsHelloStatus(
                IsEnabled: false,
                IsAvailable: false,
                EnabledAt: default,
                Message: "Windows Hello nije dostupan u ovoj verziji aplikacije.");
        }

        var availability = await windowsHelloKeyProvider.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        // A stored binding counts as enabled only when it names this account and the exact
        // provider id of the current provider, compared ordinally. A binding left from another
        // account or provider reports IsEnabled false and a default EnabledAt.
        var boundToAccount = binding is not null
            && binding.AccountId == document.AccountId
            && string.Equals(binding.ProviderId, windowsHelloKeyProvider.ProviderId, StringComparison.Ordinal);
        return new WindowsHelloStatus(
            IsEnabled: boundToAccount,
            IsAvailable: availability.IsAvailable,
            EnabledAt: boundToAccount ? binding!.EnabledAt : default,
            Message: availability.Message);
    }

    /// <summary>
    /// Wraps a copy of the session's vault key with the Windows Hello provider and stores the
    /// result as the account's binding. The availability check must pass first, or nothing is
    /// created.
    /// </summary>
    public async Task EnableWindowsHelloAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var provider = windowsHelloKeyProvider ?? throw new InvalidOperationException("Windows Hello nije dostupan u ovoj verziji aplikacije.");
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        EnsureSessionMatches(document, session);

        var availability = await provider.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (!availability.IsAvailable)
        {
            throw new InvalidOperationException(availability.Message);
        }

        // The copy is zeroed in finally; the session keeps its own key.
        var vaultKey = session.CopyVaultKey();
        byte[]? protectedVaultKey = null;
        try
        {
            protectedVaultKey = await provider.ProtectVaultKeyAsync(
                document.AccountId,
                vaultKey,
                cancellationToken).ConfigureAwait(false);

            await store.SaveWindowsHelloBindingAsync(
                new WindowsHelloBinding
                {
                    AccountId = document.AccountId,
                    ProviderId = provider.ProviderId,
                    EnabledAt = DateTimeOffset.UtcNow,
                    ProtectedVaultKey = protectedVaultKey
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Removes any key the provider may already have created, so a failed save leaves no
            // provider key behind without a binding. Only CryptographicException from the delete
            // is swallowed, and the original exception is rethrown.
            await TryDeleteWindowsHelloKeyAsync(provider, document.AccountId).ConfigureAwait(false);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            if (protectedVaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedVaultKey);
            }
        }
    }

    /// <summary>
    /// Requires the current master password as well as an open session. The password must unlock
    /// the same vault key the session holds before the binding and the provider key are removed.
    /// </summary>
    public async Task DisableWindowsHelloAsync(
        LocalAccountSession session,
        string currentMasterPassword,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        EnsureSessionMatches(document, session);

        var sessionKey = session.CopyVaultKey();
        byte[]? verifiedKey = null;
        try
        {
            try
            {
                verifiedKey = await Task.Run(
                    () => keyProtector.UnprotectWithPassword(document.PasswordKey, currentMasterPassword, document.AccountId),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (CryptographicException exception)
            {
                throw new InvalidCredentialException("Trenutna master lozinka nije ispravna.", exception);
            }

            // Fixed-time comparison of the password-derived key with the session copy. It catches
            // a session whose key no longer matches the stored password envelope even though the
            // account ids matched.
            if (!CryptographicOperations.FixedTimeEquals(verifiedKey, sessionKey))
            {
                throw new InvalidCredentialException("Aktivna sesija ne pripada ovom računu.");
            }

            // The binding is deleted even when no provider is configured. Deleting the provider
            // key is best effort and ignores CryptographicException.
            await store.DeleteWindowsHelloBindingAsync(cancellationToken).ConfigureAwait(false);
            if (windowsHelloKeyProvider is not null)
            {
                await TryDeleteWindowsHelloKeyAsync(windowsHelloKeyProvider, document.AccountId).ConfigureAwait(false);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionKey);
            if (verifiedKey is not null)
            {
                CryptographicOperations.ZeroMemory(verifiedKey);
            }
        }
    }

    /// <summary>
    /// Opens the vault without a password. The stored binding must belong to this account and
    /// provider, and the key the provider returns must be exactly KeySizeBytes long before it is
    /// used.
    /// </summary>
    public async Task<LocalAccountSession> UnlockWithWindowsHelloAsync(
        CancellationToken cancellationToken = default)
    {
        var provider = windowsHelloKeyProvider ?? throw new InvalidOperationException("Windows Hello nije dostupan u ovoj verziji aplikacije.");
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        var binding = await store.LoadWindowsHelloBindingAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Windows Hello otključavanje nije uključeno.");
        if (binding.AccountId != document.AccountId ||
            !string.Equals(binding.ProviderId, provider.ProviderId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Windows Hello zapis ne pripada ovom PRITABEX računu.");
        }

        byte[]? vaultKey = null;
        try
        {
            vaultKey = await provider.UnprotectVaultKeyAsync(
                    document.AccountId,
                    binding.ProtectedVaultKey,
                    cancellationToken)
                .ConfigureAwait(false);
            if (vaultKey.Length != VaultKeyProtector.KeySizeBytes)
            {
                throw new CryptographicException("Windows Hello je vratio neispravan ključ trezora.");
            }

            await store.EnsureVaultAsync(document, vaultKey, cancellationToken).ConfigureAwait(false);
            // The profile is read inline from the document when present, otherwise from the
            // store's separate profile record. DecryptProfile picks the cipher form by the
            // document's format version.
            var encryptedProfile = document.Profile ?? await store.LoadProfileAsync(
                    document.AccountId,
                    vaultKey,
                    cancellationToken)
                .ConfigureAwait(false);
            var profile = DecryptProfile(document, encryptedProfile, vaultKey);
            // On success the key buffer becomes the session's and is not zeroed here.
            return new LocalAccountSession(document.AccountId, profile, vaultKey);
        }
        catch (CryptographicException exception)
        {
            // Any cryptographic failure, including a wrong-length key or a profile that will not
            // decrypt, is reported as a failed Hello confirmation. Other exceptions are rethrown
            // after the key is zeroed.
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw new InvalidCredentialException(
                "Windows Hello potvrda nije uspjela ili je lokalni Hello ključ promijenjen.",
                exception);
        }
        catch
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw;
        }
    }

    /// <summary>
    /// Creates the only local account. The name, email and password are checked before any key is
    /// generated. The result carries the new session and the recovery code, which is returned only
    /// here and is not stored in plain form.
    /// </summary>
    public async Task<RegistrationResult> RegisterAsync(
        RegisterLocalAccountRequest request,
        CancellationToken cancellationToken = default)
    {
        if (await store.ExistsAsync(cancellationToken).ConfigureAwait(false))
        {
            // v1 ne dozvoljava drugi profil na istom uređaju.
            throw new InvalidOperationException("Lokalni račun već postoji.");
        }

        // ValidateDisplayName trims and enforces 2 to 80 characters. ValidateEmail returns null
        // for blank input and otherwise the parsed address.
        var displayName = ValidateDisplayName(request.DisplayName);
        var email = ValidateEmail(request.Email);
        MasterPasswordPolicy.ThrowIfInvalid(request.MasterPassword);

        var accountId = Guid.NewGuid();
        var createdAt = DateTimeOffset.UtcNow;
        // Key generation, both envelopes and profile encryption run on the thread pool. The token
        // only stops the work if it is cancelled before it starts.
        var result = await Task.Run(
                () => CreateAccountDocument(
                    accountId,
                    createdAt,
                    displayName,
                    email,
                    request.MasterPassword),
                cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // The new account starts with default UserPreferences.
            await store.CreateAsync(
                    result.Document,
                    result.VaultKey,
                    new UserPreferences(),
                    cancellationToken)
                .ConfigureAwait(false);

            return new RegistrationResult(
                new LocalAccountSession(accountId, result.Profile, result.VaultKey),
                result.RecoveryCode);
        }
        catch
        {
            // If the store rejects the account, the generated key is zeroed before the exception
            // propagates. On success the session owns it.
            CryptographicOperations.ZeroMemory(result.VaultKey);
            throw;
        }
    }

    /// <summary>
    /// Password-only overload; it passes a null two-factor code, so an account with 2FA enabled
    /// fails with TwoFactorRequiredException.
    /// </summary>
    public Task<LocalAccountSession> UnlockAsync(
        string masterPassword,
        CancellationToken cancellationToken = default)
    {
        return UnlockAsync(masterPassword, null, cancellationToken);
    }

    /// <summary>
    /// Opens the password envelope, upgrades old documents, checks the second factor last and
    /// returns a session. Two layouts are handled: the profile kept inline in the document, or kept
    /// by the store as a separate record.
    /// </summary>
    public async Task<LocalAccountSession> UnlockAsync(
        string masterPassword,
        string? twoFactorCode,
        CancellationToken cancellationToken = default)
    {
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        byte[]? vaultKey = null;
        try
        {
            // A wrong password surfaces here as a CryptographicException or
            // AuthenticationTagMismatchException, which the catch blocks turn into
            // InvalidCredentialException.
            vaultKey = await Task.Run(
                    () => keyProtector.UnprotectWithPassword(
                        document.PasswordKey,
                        masterPassword,
                        document.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);

            // True when the stored password envelope should be rewrapped. The same password and
            // vault key then produce a new envelope, so the vault key itself never changes.
            var needsPasswordEnvelopeUpgrade = keyProtector.NeedsPasswordProtectionUpgrade(document.PasswordKey);
            // Format 1 profiles use the older payload protection. Version 2 re-encrypts them with
            // the purpose-bound vault payload form.
            var needsV2Upgrade = document.FormatVersion < 2;
            // Inline-profile branch. The upgraded document, with its possibly re-encrypted profile
            // and new envelope, is handed only to EnsureVaultAsync; this branch makes no SaveAsync
            // call.
            if (document.Profile is not null)
            {
                var decryptedProfile = DecryptProfile(document, document.Profile, vaultKey);
                var encryptedProfile = needsV2Upgrade
                    ? EncryptProfile(decryptedProfile, vaultKey, document.AccountId)
                    : document.Profile;
                var upgradedPasswordKey = needsPasswordEnvelopeUpgrade
                    ? await Task.Run(
                            () => keyProtector.ProtectWithPassword(vaultKey, masterPassword, document.AccountId),
                            cancellationToken)
                        .ConfigureAwait(false)
                    : document.PasswordKey;
                var upgradedDocument = document with
                {
                    FormatVersion = 2,
                    PasswordKey = upgradedPasswordKey,
                    Profile = encryptedProfile
                };

                await store.EnsureVaultAsync(upgradedDocument, vaultKey, cancellationToken).ConfigureAwait(false);
                // The second factor is checked after the vault work and any upgrade. A missing or
                // wrong code still throws, and the key is zeroed by the catch blocks.
                await VerifySecondFactorAsync(
                        document.AccountId,
                        vaultKey,
                        twoFactorCode,
                        cancellationToken)
                    .ConfigureAwait(false);

                return new LocalAccountSession(document.AccountId, decryptedProfile, vaultKey);
            }

            // Separate-profile branch: the profile is decrypted with the document's current
            // version before any upgrade is written.
            await store.EnsureVaultAsync(document, vaultKey, cancellationToken).ConfigureAwait(false);
            var storedProfile = DecryptProfile(
                document,
                await store.LoadProfileAsync(
                        document.AccountId,
                        vaultKey,
                        cancellationToken)
                    .ConfigureAwait(false),
                vaultKey);

            // Only when an upgrade is needed are the profile and document written back. The
            // profile is re-saved first in v2 form, then the document is saved with version 2, the
            // new or unchanged envelope and no inline profile.
            if (needsPasswordEnvelopeUpgrade || needsV2Upgrade)
            {
                if (needsV2Upgrade)
                {
                    await store.SaveProfileAsync(
                            document.AccountId,
                            vaultKey,
                            EncryptProfile(storedProfile, vaultKey, document.AccountId),
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                var upgradedPasswordKey = needsPasswordEnvelopeUpgrade
                    ? await Task.Run(
                            () => keyProtector.ProtectWithPassword(vaultKey, masterPassword, document.AccountId),
                            cancellationToken)
                        .ConfigureAwait(false)
                    : document.PasswordKey;
                var upgradedDocument = document with
                {
                    FormatVersion = 2,
                    PasswordKey = upgradedPasswordKey,
                    Profile = null
                };
                await store.SaveAsync(upgradedDocument, cancellationToken).ConfigureAwait(false);
            }

            // Same rule as the inline branch: with 2FA enabled, a null or blank code throws
            // TwoFactorRequiredException, and a valid code is consumed and saved.
            await VerifySecondFactorAsync(document.AccountId, vaultKey, twoFactorCode, cancellationToken)
                .ConfigureAwait(false);

            return new LocalAccountSession(document.AccountId, storedProfile, vaultKey);
        }
        // Wrong password covers both envelope and profile tag mismatch scenarios.
        // Grešna lozinka pokriva i slučajeve pokvarenog envelopa i profila.
        catch (AuthenticationTagMismatchException exception)
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw new InvalidCredentialException("Master lozinka nije ispravna.", exception);
        }
        catch (CryptographicException exception)
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw new InvalidCredentialException("Master lozinka nije ispravna.", exception);
        }
        catch
        {
            // Non-cryptographic failures, such as a missing 2FA code or a store error, keep their
            // own type. The key is still zeroed so no failed attempt leaves a live copy.
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw;
        }
    }

    /// <summary>
    /// Replaces a forgotten master password using the recovery code. The new password is checked
    /// against policy before any document is loaded. The recovered key is wrapped under the new
    /// password, the document goes to version 2, and two-factor settings and any Windows Hello
    /// binding are removed.
    /// </summary>
    public async Task<LocalAccountSession> RecoverAsync(
        string recoveryCode,
        string newMasterPassword,
        CancellationToken cancellationToken = default)
    {
        MasterPasswordPolicy.ThrowIfInvalid(newMasterPassword);
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        byte[]? vaultKey = null;
        try
        {
            // The recovery envelope opens with the code only. A badly shaped code gives
            // FormatException and a wrong one gives AuthenticationTagMismatchException, and the
            // catches map both to InvalidCredentialException.
            vaultKey = await Task.Run(
                    () => keyProtector.UnprotectWithRecoveryCode(
                        document.RecoveryKey,
                        recoveryCode,
                        document.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);
            // The new password envelope is built before anything is written, so a failure here
            // changes no stored data.
            var passwordKey = await Task.Run(
                    () => keyProtector.ProtectWithPassword(
                        vaultKey,
                        newMasterPassword,
                        document.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);

            if (document.Profile is not null)
            {
                var profile = DecryptProfile(document, document.Profile, vaultKey);
                // The profile is re-encrypted only when the document is below version 2. The
                // recovery envelope is kept, so the same recovery code still works afterwards.
                var upgradedDocument = document with
                {
                    FormatVersion = 2,
                    PasswordKey = passwordKey,
                    Profile = document.FormatVersion < 2
                        ? EncryptProfile(profile, vaultKey, document.AccountId)
                        : document.Profile
                };
                await store.EnsureVaultAsync(upgradedDocument, vaultKey, cancellationToken).ConfigureAwait(false);
                // After EnsureVaultAsync sees the document with its profile, the document is saved
                // without the inline profile.
                await store.SaveAsync(
                        upgradedDocument with { Profile = null },
                        cancellationToken)
                    .ConfigureAwait(false);
                // Two-factor settings are deleted because recovery may be needed when the
                // authenticator is lost. Windows Hello is also reset, because its stored copy of
                // the key belonged to the old setup.
                await store.DeleteTwoFactorAsync(document.AccountId, vaultKey, cancellationToken)
                    .ConfigureAwait(false);
                await store.DeleteWindowsHelloBindingAsync(cancellationToken).ConfigureAwait(false);
                if (windowsHelloKeyProvider is not null)
                {
                    await TryDeleteWindowsHelloKeyAsync(windowsHelloKeyProvider, document.AccountId)
                        .ConfigureAwait(false);
                }
                return new LocalAccountSession(document.AccountId, profile, vaultKey);
            }

            await store.EnsureVaultAsync(document, vaultKey, cancellationToken).ConfigureAwait(false);
            var storedProfile = DecryptProfile(
                document,
                await store.LoadProfileAsync(document.AccountId, vaultKey, cancellationToken)
                    .ConfigureAwait(false),
                vaultKey);
            // A format 1 separate profile is rewritten in v2 form before the document that claims
            // version 2 is saved.
            if (document.FormatVersion < 2)
            {
                await store.SaveProfileAsync(
                        document.AccountId,
                        vaultKey,
                        EncryptProfile(storedProfile, vaultKey, document.AccountId),
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await store.SaveAsync(
                    document with
                    {
                        FormatVersion = 2,
                        PasswordKey = passwordKey,
                        Profile = null
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            await store.DeleteTwoFactorAsync(document.AccountId, vaultKey, cancellationToken)
                .ConfigureAwait(false);
            await store.DeleteWindowsHelloBindingAsync(cancellationToken).ConfigureAwait(false);
            if (windowsHelloKeyProvider is not null)
            {
                await TryDeleteWindowsHelloKeyAsync(windowsHelloKeyProvider, document.AccountId)
                    .ConfigureAwait(false);
            }

            return new LocalAccountSession(document.AccountId, storedProfile, vaultKey);
        }
        // Recovery mismatch covers both envelope and profile tag mismatch scenarios.
        // Recovery mismatch pokriva i slučajeve pokvarenog envelopa i profila.
        catch (FormatException exception)
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            // Only FormatException and AuthenticationTagMismatchException become credential errors
            // here. Other CryptographicException types reach the general catch and keep their
            // type.
            throw new InvalidCredentialException("Recovery kod nema ispravan format.", exception);
        }
        catch (AuthenticationTagMismatchException exception)
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw new InvalidCredentialException("Recovery kod nije ispravan.", exception);
        }
        catch
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }
            throw;
        }
    }

    /// <summary>
    /// Proves the current password unlocks the same key as the session, then wraps that key under
    /// the new password. Only PasswordKey changes: the recovery envelope, Windows Hello binding,
    /// profile and 2FA settings keep working because the vault key is unchanged.
    /// </summary>
    public async Task ChangeMasterPasswordAsync(
        LocalAccountSession session,
        string currentMasterPassword,
        string newMasterPassword,
        CancellationToken cancellationToken = default)
    {
        // The new password is checked before any store access, so a policy failure does no I/O.
        MasterPasswordPolicy.ThrowIfInvalid(newMasterPassword);
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        EnsureSessionMatches(document, session);

        byte[]? verifiedKey = null;
        var sessionKey = session.CopyVaultKey();
        try
        {
            try
            {
                verifiedKey = await Task.Run(
                        () => keyProtector.UnprotectWithPassword(
                            document.PasswordKey,
                            currentMasterPassword,
                            document.AccountId),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (CryptographicException exception)
            {
                throw new InvalidCredentialException("Trenutna master lozinka nije ispravna.", exception);
            }

            if (!CryptographicOperations.FixedTimeEquals(verifiedKey, sessionKey))
            {
                throw new InvalidCredentialException("Aktivna sesija ne pripada ovom računu.");
            }

            // The session copy is wrapped here; the fixed-time check just above shows it equals
            // the password-derived key.
            var newPasswordKey = await Task.Run(
                    () => keyProtector.ProtectWithPassword(
                        sessionKey,
                        newMasterPassword,
                        document.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);
            await store.SaveAsync(document with { PasswordKey = newPasswordKey }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionKey);
            if (verifiedKey is not null)
            {
                CryptographicOperations.ZeroMemory(verifiedKey);
            }
        }
    }

    /// <summary>
    /// Issues a new recovery code and replaces the recovery envelope, so the previous code stops
    /// opening the vault. Only the open session is needed; the password is not asked again.
    /// </summary>
    public async Task<string> RotateRecoveryCodeAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        EnsureSessionMatches(document, session);

        var vaultKey = session.CopyVaultKey();
        try
        {
            var recovery = await Task.Run(
                    () => keyProtector.ProtectWithNewRecoveryCode(vaultKey, document.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);
            await store.SaveAsync(
                    document with { RecoveryKey = recovery.Envelope },
                    cancellationToken)
                .ConfigureAwait(false);
            return recovery.RecoveryCode;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Preferences are decrypted with the session's account id and a key copy. The account document
    /// is not loaded or compared here.
    /// </summary>
    public async Task<UserPreferences> LoadPreferencesAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var vaultKey = session.CopyVaultKey();
        try
        {
            return await store.LoadPreferencesAsync(session.AccountId, vaultKey, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Preferences pass ValidatePreferences before the store sees them, so an out-of-range value
    /// throws and nothing is written.
    /// </summary>
    public async Task SavePreferencesAsync(
        LocalAccountSession session,
        UserPreferences preferences,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var vaultKey = session.CopyVaultKey();
        try
        {
            await store.SavePreferencesAsync(
                    session.AccountId,
                    vaultKey,
                    ValidatePreferences(preferences),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Replaces or clears the avatar. It validates first, writes the re-encrypted profile to the
    /// store, and only then updates the session's profile, so a failed save leaves the session
    /// unchanged.
    /// </summary>
    public async Task UpdateAvatarAsync(
        LocalAccountSession session,
        byte[]? avatar,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Null or empty input yields null, which clears the avatar.
        var validatedAvatar = ValidateAvatar(avatar);
        var updatedProfile = session.Profile with { Avatar = validatedAvatar };
        var vaultKey = session.CopyVaultKey();
        try
        {
            var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
            EnsureSessionMatches(document, session);

            // EncryptProfile always produces the v2 payload form, whatever version the document
            // has.
            await store.SaveProfileAsync(
                    session.AccountId,
                    vaultKey,
                    EncryptProfile(updatedProfile, vaultKey, session.AccountId),
                    cancellationToken)
                .ConfigureAwait(false);
            session.UpdateProfile(updatedProfile);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Decrypts the stored two-factor settings just to learn whether they exist and when they were
    /// enabled.
    /// </summary>
    public async Task<TwoFactorStatus> GetTwoFactorStatusAsync(
        LocalAccountSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var sessionKey = session.CopyVaultKey();
        try
        {
            var settings = await LoadTwoFactorSettingsAsync(session.AccountId, sessionKey, cancellationToken)
                .ConfigureAwait(false);
            return new TwoFactorStatus(settings is not null, settings?.EnabledAt);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sessionKey);
        }
    }

    /// <summary>
    /// Produces a new secret, provisioning URI and recovery codes without saving anything.
    /// Two-factor authentication only takes effect once ConfirmTwoFactorEnrollmentAsync stores a
    /// verified enrollment.
    /// </summary>
    public TwoFactorEnrollment BeginTwoFactorEnrollment(
        LocalAccountSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.IsDisposed)
        {
            throw new InvalidOperationException("Trezor nije otključan.");
        }

        var secret = totpService.GenerateSecret();
        // The authenticator label is the email when one is set, otherwise the display name.
        var label = string.IsNullOrWhiteSpace(session.Profile.Email)
            ? session.Profile.DisplayName
            : session.Profile.Email;
        // Each of the RecoveryCodeCount codes is generated independently; the plain codes exist
        // only in the returned enrollment.
        var recoveryCodes = Enumerable.Range(0, RecoveryCodeCount)
            .Select(_ => CreateTwoFactorRecoveryCode())
            .ToArray();
        return new TwoFactorEnrollment(
            secret,
            TotpService.CreateProvisioningUri(label, "PRITABEX", secret),
            recoveryCodes);
    }

    /// <summary>
    /// Stores the enrollment only after the user proves the authenticator produces a valid code for
    /// its secret.
    /// </summary>
    public async Task ConfirmTwoFactorEnrollmentAsync(
        LocalAccountSession session,
        TwoFactorEnrollment enrollment,
        string verificationCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(enrollment);
        // No earlier time step is excluded on first use. The accepted step is stored, so that same
        // code cannot later pass the unlock check.
        var verification = totpService.VerifyCode(enrollment.SecretBase32, verificationCode, minimumExclusiveTimeStep: null);
        if (!verification.IsValid)
        {
            throw new InvalidCredentialException("Kod nije ispravan. Provjerite vrijeme na računaru i telefonu.");
        }

        // Only hashes of the recovery codes are persisted; the plain codes cannot be read back
        // from storage.
        var settings = new TwoFactorSettings
        {
            SecretBase32 = enrollment.SecretBase32,
            EnabledAt = DateTimeOffset.UtcNow,
            LastAcceptedTimeStep = verification.TimeStep,
            RecoveryCodeHashes = enrollment.RecoveryCodes
                .Select(HashRecoveryCode)
                .ToList()
        };
        await SaveTwoFactorSettingsAsync(session, settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires the current password, a matching session and a valid TOTP or recovery code before
    /// the two-factor settings are deleted.
    /// </summary>
    public async Task DisableTwoFactorAsync(
        LocalAccountSession session,
        string currentMasterPassword,
        string verificationCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var document = await LoadRequiredDocumentAsync(cancellationToken).ConfigureAwait(false);
        EnsureSessionMatches(document, session);

        byte[]? verifiedKey = null;
        var sessionKey = session.CopyVaultKey();
        try
        {
            try
            {
                verifiedKey = await Task.Run(
                        () => keyProtector.UnprotectWithPassword(document.PasswordKey, currentMasterPassword, document.AccountId),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (CryptographicException exception)
            {
                throw new InvalidCredentialException("Trenutna master lozinka nije ispravna.", exception);
            }

            if (!CryptographicOperations.FixedTimeEquals(verifiedKey, sessionKey))
            {
                throw new InvalidCredentialException("Aktivna sesija ne pripada ovom računu.");
            }

            var settings = await LoadTwoFactorSettingsAsync(document.AccountId, sessionKey, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("Dvofaktorska autentifikacija nije uključena.");
            // saveChanges is false because the settings are deleted right after, so recording the
            // consumed code would be wasted.
            await ValidateAndConsumeSecondFactorAsync(
                    document.AccountId,
                    sessionKey,
                    settings,
                    verificationCode,
                    saveChanges: false,
                    cancellationToken)
                .ConfigureAwait(false);
            await store.DeleteTwoFactorAsync(document.AccountId, sessionKey, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            if (verifiedKey is not null)
            {
                CryptographicOperations.ZeroMemory(verifiedKey);
            }
            CryptographicOperations.ZeroMemory(sessionKey);
        }
    }

    /// <summary>
    /// Builds a new account from a random key: the password envelope, a recovery envelope with its
    /// plain code, and the profile encrypted inline in v2 form. FormatVersion is not set here, so
    /// it takes the default of LocalAccountDocument.
    /// </summary>
    private AccountCreationResult CreateAccountDocument(
        Guid accountId,
        DateTimeOffset createdAt,
        string displayName,
        string? email,
        string masterPassword)
    {
        // KeySizeBytes random bytes; this buffer is the vault key returned in the result.
        var vaultKey = RandomNumberGenerator.GetBytes(VaultKeyProtector.KeySizeBytes);
        try
        {
            var profile = new LocalAccountProfile(displayName, email);
            var passwordKey = keyProtector.ProtectWithPassword(vaultKey, masterPassword, accountId);
            var recovery = keyProtector.ProtectWithNewRecoveryCode(vaultKey, accountId);
            var encryptedProfile = EncryptProfile(profile, vaultKey, accountId);
            var document = new LocalAccountDocument
            {
                AccountId = accountId,
                CreatedAt = createdAt,
                PasswordKey = passwordKey,
                RecoveryKey = recovery.Envelope,
                Profile = encryptedProfile
            };

            // The caller now owns the key buffer. Only the failure path below zeroes it.
            return new AccountCreationResult(document, profile, vaultKey, recovery.RecoveryCode);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(vaultKey);
            throw;
        }
    }

    /// <summary>
    /// Version 2 documents use the purpose-bound vault payload API with purpose "profile". Older
    /// ones pass associated data built from the account id and "profile" to the legacy call. Using
    /// the wrong form for a version fails authentication, which callers report as a wrong
    /// credential.
    /// </summary>
    private LocalAccountProfile DecryptProfile(
        LocalAccountDocument document,
        ProtectedPayload encryptedProfile,
        byte[] vaultKey)
    {
        var decrypted = document.FormatVersion >= 2
            ? keyProtector.UnprotectVaultPayload(
                vaultKey,
                encryptedProfile,
                document.AccountId,
                "profile")
            : keyProtector.UnprotectPayload(
                vaultKey,
                encryptedProfile,
                VaultKeyProtector.CreateAssociatedData(document.AccountId, "profile"));
        try
        {
            // A JSON null profile is reported as InvalidDataException. The decrypted bytes are
            // zeroed whether or not deserialization succeeds.
            return JsonSerializer.Deserialize<LocalAccountProfile>(decrypted, ProfileJsonOptions)
                ?? throw new InvalidDataException("Šifrirani profil nije moguće učitati.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    /// <summary>
    /// Serializes the profile to UTF-8 JSON and encrypts it under the vault key, bound to the
    /// account id and the "profile" purpose. The plaintext bytes are zeroed afterwards.
    /// </summary>
    private ProtectedPayload EncryptProfile(
        LocalAccountProfile profile,
        ReadOnlySpan<byte> vaultKey,
        Guid accountId)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(profile, ProfileJsonOptions);
        try
        {
            return keyProtector.ProtectVaultPayload(
                vaultKey,
                plaintext,
                accountId,
                "profile");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Without stored settings any code, or none, is accepted. With settings, a null or whitespace
    /// code throws TwoFactorRequiredException so the caller can ask for one.
    /// </summary>
    private async Task VerifySecondFactorAsync(
        Guid accountId,
        byte[] vaultKey,
        string? twoFactorCode,
        CancellationToken cancellationToken)
    {
        var settings = await LoadTwoFactorSettingsAsync(accountId, vaultKey, cancellationToken)
            .ConfigureAwait(false);
        if (settings is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(twoFactorCode))
        {
            throw new TwoFactorRequiredException();
        }

        await ValidateAndConsumeSecondFactorAsync(
                accountId,
                vaultKey,
                settings,
                twoFactorCode,
                saveChanges: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A code that normalizes to exactly 16 letters or digits is treated as a recovery code, and
    /// anything else goes to TOTP. For example "ab12-cd34-ef56-gh78" becomes "AB12CD34EF56GH78",
    /// length 16, while "123 456" becomes "123456", length 6. Both paths mutate the passed settings
    /// in place and persist them only when saveChanges is true.
    /// </summary>
    private async Task ValidateAndConsumeSecondFactorAsync(
        Guid accountId,
        byte[] vaultKey,
        TwoFactorSettings settings,
        string code,
        bool saveChanges,
        CancellationToken cancellationToken)
    {
        var normalizedRecoveryCode = NormalizeRecoveryCode(code);
        if (normalizedRecoveryCode.Length == 16)
        {
            var suppliedHash = HashRecoveryCode(normalizedRecoveryCode);
            // Each stored hash is compared in fixed time. Stored hashes must be valid Base64, or
            // FixedTimeEqualsBase64 throws FormatException.
            var matched = settings.RecoveryCodeHashes.FirstOrDefault(candidate =>
                FixedTimeEqualsBase64(candidate, suppliedHash));
            if (matched is null)
            {
                throw new InvalidCredentialException("2FA ili recovery kod nije ispravan.");
            }

            // Removing the matched hash makes every recovery code single-use once the settings are
            // saved.
            settings.RecoveryCodeHashes.Remove(matched);
            if (saveChanges)
            {
                await SaveTwoFactorSettingsAsync(accountId, vaultKey, settings, cancellationToken)
                    .ConfigureAwait(false);
            }

            return;
        }

        // The raw code, not the normalized one, goes to TotpService, together with the last
        // accepted step as an exclusive minimum. A code from that step or an earlier one is
        // rejected as reused.
        var verification = totpService.VerifyCode(
            settings.SecretBase32,
            code,
            settings.LastAcceptedTimeStep);
        if (!verification.IsValid)
        {
            throw new InvalidCredentialException("2FA kod nije ispravan ili je već iskorišten.");
        }

        // Recording the step means a second login with the same code fails, provided the change is
        // saved.
        settings.LastAcceptedTimeStep = verification.TimeStep;
        if (saveChanges)
        {
            await SaveTwoFactorSettingsAsync(accountId, vaultKey, settings, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null when the store has no two-factor record. Otherwise it decrypts with
    /// TwoFactorPurpose; a failed decryption propagates as a CryptographicException, and a JSON
    /// null as InvalidDataException.
    /// </summary>
    private async Task<TwoFactorSettings?> LoadTwoFactorSettingsAsync(
        Guid accountId,
        byte[] vaultKey,
        CancellationToken cancellationToken)
    {
        var encrypted = await store.LoadTwoFactorAsync(accountId, vaultKey, cancellationToken).ConfigureAwait(false);
        if (encrypted is null)
        {
            return null;
        }

        var plaintext = keyProtector.UnprotectVaultPayload(
            vaultKey,
            encrypted,
            accountId,
            TwoFactorPurpose);
        try
        {
            return JsonSerializer.Deserialize<TwoFactorSettings>(plaintext, ProfileJsonOptions)
                ?? throw new InvalidDataException("2FA postavke nije moguće učitati.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Session overload: copies the key, delegates to the id-and-key overload and zeroes the copy.
    /// </summary>
    private async Task SaveTwoFactorSettingsAsync(
        LocalAccountSession session,
        TwoFactorSettings settings,
        CancellationToken cancellationToken)
    {
        var vaultKey = session.CopyVaultKey();
        try
        {
            await SaveTwoFactorSettingsAsync(session.AccountId, vaultKey, settings, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    /// <summary>
    /// Serializes the settings to JSON, encrypts them under TwoFactorPurpose and hands the payload
    /// to the store. The JSON plaintext is zeroed even if encryption or the save fails.
    /// </summary>
    private async Task SaveTwoFactorSettingsAsync(
        Guid accountId,
        byte[] vaultKey,
        TwoFactorSettings settings,
        CancellationToken cancellationToken)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(settings, ProfileJsonOptions);
        try
        {
            var encrypted = keyProtector.ProtectVaultPayload(
                vaultKey,
                plaintext,
                accountId,
                TwoFactorPurpose);
            await store.SaveTwoFactorAsync(accountId, vaultKey, encrypted, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Makes a 19-character code: 16 symbols from the 32-symbol alphabet, grouped four by four with
    /// a dash between groups.
    /// </summary>
    private static string CreateTwoFactorRecoveryCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var bytes = RandomNumberGenerator.GetBytes(16);
        try
        {
            Span<char> value = stackalloc char[19];
            var writer = 0;
            for (var reader = 0; reader < bytes.Length; reader++)
            {
                // A dash goes before bytes 4, 8 and 12, landing at output positions 4, 9 and 14.
                // Sixteen symbols plus three dashes exactly fill the 19-char buffer.
                if (reader > 0 && reader % 4 == 0)
                {
                    value[writer++] = '-';
                }

                // Each random byte picks a symbol by remainder. A byte of 200 gives 200 % 32 = 8,
                // which is 'J' in this alphabet. Because 256 is a multiple of 32, every symbol is
                // equally likely.
                value[writer++] = alphabet[bytes[reader] % alphabet.Length];
            }

            return new string(value);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Keeps letters and digits and uppercases them with the invariant culture, so dashes, spaces
    /// and case do not matter when codes are entered.
    /// </summary>
    private static string NormalizeRecoveryCode(string code)
    {
        return new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Normalizes again, so hashing the displayed form and the typed form of a code gives the same
    /// value. The fixed prefix is part of the hashed text, and the SHA-256 result is stored as
    /// Base64.
    /// </summary>
    private static string HashRecoveryCode(string code)
    {
        var plaintext = Encoding.UTF8.GetBytes("PRITABEX-2FA-RECOVERY:" + NormalizeRecoveryCode(code));
        try
        {
            return Convert.ToBase64String(SHA256.HashData(plaintext));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Only CryptographicException is ignored; any other failure from the provider propagates. No
    /// cancellation token is passed, so the cleanup is not cut short by cancellation.
    /// </summary>
    private static async Task TryDeleteWindowsHelloKeyAsync(
        IWindowsHelloKeyProvider provider,
        Guid accountId)
    {
        try
        {
            await provider.DeleteKeyAsync(accountId).ConfigureAwait(false);
        }
        catch (CryptographicException)
        {
        }
    }

    /// <summary>
    /// Decodes both Base64 strings and compares them in fixed time. Arrays of different lengths
    /// compare unequal, and both decoded buffers are zeroed afterwards.
    /// </summary>
    private static bool FixedTimeEqualsBase64(string left, string right)
    {
        var leftBytes = Convert.FromBase64String(left);
        var rightBytes = Convert.FromBase64String(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Every operation that reads the account goes through here. A missing document means the
    /// account was never created, and a version outside the supported range is refused before any
    /// key work starts.
    /// </summary>
    private async Task<LocalAccountDocument> LoadRequiredDocumentAsync(CancellationToken cancellationToken)
    {
        var document = await store.LoadAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Lokalni račun nije kreiran.");
        if (document.FormatVersion is < LocalAccountDocument.MinimumSupportedFormatVersion or > LocalAccountDocument.CurrentFormatVersion)
        {
            throw new InvalidDataException("Format lokalnog računa nije podržan.");
        }

        return document;
    }

    /// <summary>
    /// Rejects a disposed session or one opened for another account id. It does not compare keys;
    /// the methods that ask for the password do that separately.
    /// </summary>
    private static void EnsureSessionMatches(LocalAccountDocument document, LocalAccountSession session)
    {
        if (session.IsDisposed || session.AccountId != document.AccountId)
        {
            throw new InvalidOperationException("Trezor nije otključan za ovaj račun.");
        }
    }

    /// <summary>
    /// Trims before measuring: "  A  " becomes "A", length 1, and is rejected.
    /// </summary>
    private static string ValidateDisplayName(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length is < 2 or > 80)
        {
            throw new ArgumentException("Ime profila mora imati između 2 i 80 znakova.", nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// Blank input means no email and returns null. The 254-character limit is checked on the
    /// trimmed text before parsing.
    /// </summary>
    private static string? ValidateEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Length > 254)
        {
            throw new ArgumentException("Email adresa je preduga.", nameof(value));
        }

        try
        {
            // Returns only the address part that MailAddress parses, so any display-name part of
            // the input is dropped. A parse failure becomes ArgumentException.
            return new MailAddress(normalized).Address;
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("Email adresa nije ispravna.", nameof(value), exception);
        }
    }

    /// <summary>
    /// 512 * 1024 = 524,288 bytes, the largest avatar accepted.
    /// </summary>
    public const int MaximumAvatarBytes = 512 * 1024;

    private static byte[]? ValidateAvatar(byte[]? avatar)
    {
        if (avatar is null || avatar.Length == 0)
        {
            return null;
        }

        if (avatar.Length > MaximumAvatarBytes)
        {
            throw new ArgumentException("Profilna slika je prevelika.", nameof(avatar));
        }

        // The data must start with the eight bytes in PngSignature. Only that prefix is checked,
        // not the rest of the image.
        if (!avatar.AsSpan().StartsWith(PngSignature))
        {
            throw new ArgumentException(
                "Profilna slika mora biti obrađena PNG datoteka.",
                nameof(avatar));
        }

        // Returns a copy, so later changes to the caller's array do not reach the stored profile.
        return avatar.ToArray();
    }

    /// <summary>
    /// Only the listed values pass: auto-lock minutes 0, 1, 5, 15, 30, 60, 120, 240, 480 or 720,
    /// clipboard clearing seconds 0, 15, 30, 60 or 120, and a defined CrashReports value. The same
    /// instance is returned unchanged.
    /// </summary>
    private static UserPreferences ValidatePreferences(UserPreferences preferences)
    {
        if (preferences.AutoLockMinutes is not (0 or 1 or 5 or 15 or 30 or 60 or 120 or 240 or 480 or 720))
        {
            throw new ArgumentOutOfRangeException(nameof(preferences), "Vrijeme automatskog zaključavanja nije podržano.");
        }

        if (preferences.ClipboardClearSeconds is not (0 or 15 or 30 or 60 or 120))
        {
            throw new ArgumentOutOfRangeException(nameof(preferences), "Vrijeme čišćenja clipboarda nije podržano.");
        }

        if (!Enum.IsDefined(preferences.CrashReports))
        {
            throw new ArgumentOutOfRangeException(nameof(preferences), "Postavka izvještavanja o rušenju nije podržana.");
        }

        return preferences;
    }

    /// <summary>
    /// Web defaults, shared by profile and two-factor serialization, so both must be read back with
    /// these same options.
    /// </summary>
    private static readonly JsonSerializerOptions ProfileJsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly byte[] PngSignature =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
    ];

    /// <summary>
    /// Carries the raw vault key out of CreateAccountDocument. The holder must zero it or pass it
    /// on to a session.
    /// </summary>
    private sealed record AccountCreationResult(
        LocalAccountDocument Document,
        LocalAccountProfile Profile,
        byte[] VaultKey,
        string RecoveryCode);

    /// <summary>
    /// Serialized two-factor state. It is mutated in place during verification, then re-encrypted
    /// and saved as a whole.
    /// </summary>
    private sealed record TwoFactorSettings
    {
        public required string SecretBase32 { get; init; }

        public required DateTimeOffset EnabledAt { get; init; }

        /// <summary>
        /// Settable so a successful TOTP check can record its time step. Null until the first code
        /// is accepted.
        /// </summary>
        public long? LastAcceptedTimeStep { get; set; }

        /// <summary>
        /// Base64 SHA-256 hashes of unused recovery codes. Entries are removed as codes are
        /// consumed.
        /// </summary>
        public required List<string> RecoveryCodeHashes { get; init; }
    }
}
