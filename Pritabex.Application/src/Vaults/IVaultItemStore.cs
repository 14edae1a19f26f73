/*
 * Loads, saves and permanently deletes an account's encrypted vault records, with every call keyed
 * by account id and vault key. includeDeleted defaults to false on loads.
 */
namespace Pritabex.Application.Vaults;

public interface IVaultItemStore
{
    Task<IReadOnlyList<EncryptedVaultRecord>> LoadVaultRecordsAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default);

    Task SaveVaultRecordAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        EncryptedVaultRecord record,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like a save, a delete carries an expectedRevision, and it names the record by its id rather
    /// than passing the whole record.
    /// </summary>
    Task PermanentlyDeleteVaultRecordAsync(
        Guid accountId,
        ReadOnlyMemory<byte> vaultKey,
        Guid recordId,
        long expectedRevision,
        CancellationToken cancellationToken = default);
}
