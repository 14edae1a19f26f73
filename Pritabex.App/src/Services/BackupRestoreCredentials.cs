/*
 * Immutable value-compared pair of a backup password and a master password.
 */
namespace Pritabex.App.Services;

internal sealed record BackupRestoreCredentials(string BackupPassword, string MasterPassword);
