/*
 * Holds one vault category's metadata beside its ProtectedPayload; required members must be set at
 * creation, and SchemaVersion defaults to 1.
 */
using Pritabex.Security;

namespace Pritabex.Application.Vaults;

public sealed record EncryptedVaultCategoryRecord
{
    public required Guid Id { get; init; }
    public required long Revision { get; init; }
    public int SchemaVersion { get; init; } = 1;
    public required DateTimeOffset UpdatedAt { get; init; }
    public bool IsDeleted { get; init; }
    public required ProtectedPayload Payload { get; init; }
}
