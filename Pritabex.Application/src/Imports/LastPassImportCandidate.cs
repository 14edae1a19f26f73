/*
 * Immutable record describing how one numbered import row was classified, with a vault item that
 * may be null.
 */
namespace Pritabex.Application.Imports;

internal sealed record LastPassImportCandidate(
    int RowNumber,
    Pritabex.Domain.VaultItem? Item,
    IReadOnlyList<string> CategorySegments,
    LastPassImportDisposition Disposition,
    string Message,
    string Fingerprint);
