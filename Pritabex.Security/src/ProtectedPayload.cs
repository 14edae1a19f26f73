namespace Pritabex.Security;

/// <summary>An AES-GCM envelope; nonce, ciphertext and tag are Base64 text so the stores can keep it as JSON.</summary>
public sealed record ProtectedPayload
{
    public required string Algorithm { get; init; }
    public required string Nonce { get; init; }
    public required string Ciphertext { get; init; }
    public required string Tag { get; init; }
}
