/*
 * Declares the storage contract for the local account and its per-account data, along with the
 * preference enums stored with it and a key-protection contract for Windows Hello. Apart from the
 * account document and Windows Hello binding calls, every per-account member takes the account id
 * together with the vault key. Callers therefore need the vault key before they can read or write
 * profile, two-factor or preference data. CreateAsync takes the account, the key and the initial
 * preferences in one call, while EnsureVaultAsync takes only the account and the key.
 */
using Pritabex.Security;

namespace Pritabex.Application.Accounts;

/// <summary>
/// An unassigned field of this type holds System, the member with value zero.
/// </summary>
public enum AppThemePreference
{
    System,
    Light,
    Dark
}

/// <summary>
/// The zero member, and so the default value, is Ask.
/// </summary>
public enum CrashReportPreference
{
    Ask,
    AlwaysSendAnonymous,
    NeverSend
}

public interface ILocalAccountStore
{
    Task<bool> ExistsAsync(CancellationToken cancellationToken = default);
    Task<LocalAccountDocument> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LocalAccountDocument account, CancellationToken cancellationToken = default);
    Task CreateAsync(
        LocalAccountDocument account,
        ReadOnlyMemory<byte> vaultKey,
        UserPreferences preferences,
        CancellationToken cancellationToken = default);
    Task EnsureVaultAsync(
        LocalAccountDocument account,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);
    Task<ProtectedPayload> LoadProfileAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);
    Task SaveProfileAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        ProtectedPayload profile,
        CancellationToken cancellationToken = default);
    Task<ProtectedPayload> LoadTwoFactorAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);
    Task SaveTwoFactorAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        ProtectedPayload settings,
        CancellationToken cancellationToken = default);
    Task DeleteTwoFactorAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);
    Task<UserPreferences> LoadPreferencesAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        CancellationToken cancellationToken = default);
    Task SavePreferencesAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        UserPreferences preferences,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets the store report that no binding is stored.
    /// </summary>
    Task<WindowsHelloBinding?> LoadWindowsHelloBindingAsync(CancellationToken cancellationToken = default);
    Task SaveWindowsHelloBindingAsync(WindowsHelloBinding binding, CancellationToken cancellationToken = default);
    Task DeleteWindowsHelloBindingAsync(CancellationToken cancellationToken = default);
}

public interface IWindowsHelloKeyProvider
{
    string ProviderId { get; }
    Task<WindowsHelloAvailability> CheckAvailabilityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the protected form of the vault key as a byte array, which UnprotectVaultKeyAsync
    /// takes back, again keyed by account id.
    /// </summary>
    Task<byte[]> ProtectVaultKeyAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default);
    Task<byte[]> UnprotectVaultKeyAsync(Guid accountId, ReadOnlyMemory<byte> protectedVaultKey, CancellationToken cancellationToken = default);
    Task DeleteKeyAsync(Guid accountId, CancellationToken cancellationToken = default);
}
