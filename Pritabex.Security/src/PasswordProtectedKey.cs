namespace Pritabex.Security;

/// <summary>
/// The vault key wrapped under a password-derived key. Legacy PBKDF2 documents carry no memory or
/// parallelism, so those stay 0.
/// </summary>
public sealed record PasswordProtectedKey
{
    public required string Kdf { get; init; }
    public int Iterations { get; init; }
    public int MemorySizeKiB { get; init; }
    public int Parallelism { get; init; }
    public required string Salt { get; init; }
    public required ProtectedPayload Envelope { get; init; }
}
