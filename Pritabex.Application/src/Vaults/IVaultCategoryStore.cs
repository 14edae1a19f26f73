/*
 * Lists and saves an account's encrypted vault categories under the vault key. includeDeleted
 * defaults to false on loads, and each save passes the record together with the revision the
 * caller expects.
 */
namespace Pritabex.Application.Vaults;

public interface IVaultCategoryStore
{
    Task<IReadOnlyList<EncryptedVaultCategoryRecord>> LoadVaultCategoriesAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    Task SaveVaultCategoryAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        EncryptedVaultCategoryRecord record,
        long expectedRevision,
        CancellationToken cancellationToken = default);
}
