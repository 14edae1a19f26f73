/*
 * Contract for portable backups: CreateBackupSnapshotAsync builds a snapshot from an account's
 * data with its vault key, ReadAccountDocument pulls the account document out of a snapshot
 * synchronously, and RestoreBackupSnapshotAsync writes a snapshot back under the replaceExisting
 * flag.
 */
using Pritabex.Application.Accounts;
using Pritabex.Security;

namespace Pritabex.Application.Backups;

public interface IVaultBackupStore
{
    Task<PortableBackupSnapshot> CreateBackupSnapshotAsync(Guid accountId, ReadOnlyMemory<byte> vaultKey, CancellationToken cancellationToken = default);
    LocalAccountDocument ReadAccountDocument(PortableBackupSnapshot snapshot);
    Task RestoreBackupSnapshotAsync(PortableBackupSnapshot snapshot, ReadOnlyMemory<byte> vaultKey, bool replaceExisting, CancellationToken cancellationToken = default);
}
