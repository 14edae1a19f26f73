using System.Security.Cryptography;
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Security;

namespace Pritabex.Application.Browser;

/// <summary>
/// How often and how lately each login was filled from the browser, for the most-used sort and
/// the frequent logins. Kept per account, encrypted with the vault key.
/// </summary>
public sealed class LoginUsageService
{
    private const string Purpose = "login-usage:v1";
    private readonly ILoginUsageStore _store;
    private readonly VaultKeyProtector _keyProtector;
    // Keeps two recordings from both reading the old state and losing a count.
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public LoginUsageService(ILoginUsageStore store, VaultKeyProtector keyProtector)
    {
        _store = store;
        _keyProtector = keyProtector;
    }

    public async Task<IReadOnlyList<LoginUsageEntry>> LoadAsync(LocalAccountSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var vaultKey = session.CopyVaultKey();
        try
        {
            return await LoadAsync(session, vaultKey, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    public async Task RecordUseAsync(LocalAccountSession session, Guid itemId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var vaultKey = session.CopyVaultKey();
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = (await LoadAsync(session, vaultKey, cancellationToken).ConfigureAwait(false))
                .ToDictionary(entry => entry.ItemId);
            entries[itemId] = new LoginUsageEntry(
                itemId,
                (entries.GetValueOrDefault(itemId)?.UseCount ?? 0) + 1,
                DateTimeOffset.UtcNow);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(entries.Values.ToArray());
            try
            {
                var payload = _keyProtector.ProtectVaultPayload(vaultKey, plaintext, session.AccountId, Purpose);
                await _store.SaveLoginUsageAsync(session.AccountId, vaultKey, payload, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        finally
        {
            _writeGate.Release();
            CryptographicOperations.ZeroMemory(vaultKey);
        }
    }

    private async Task<IReadOnlyList<LoginUsageEntry>> LoadAsync(LocalAccountSession session, byte[] vaultKey, CancellationToken cancellationToken)
    {
        var payload = await _store.LoadLoginUsageAsync(session.AccountId, vaultKey, cancellationToken).ConfigureAwait(false);
        if (payload is null)
        {
            return [];
        }

        var plaintext = _keyProtector.UnprotectVaultPayload(vaultKey, payload, session.AccountId, Purpose);
        try
        {
            return JsonSerializer.Deserialize<LoginUsageEntry[]>(plaintext) ?? [];
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
