/*
 * Describes a passkey operation request as JSON with short snake_case property names, plus
 * binary-only fields that JSON serialization ignores.
 */
using System.Text.Json.Serialization;

namespace Pritabex.PasskeyBridge;

/// <summary>
/// Zahtjev za passkey operaciju.
/// </summary>
public sealed record PasskeyBridgeRequest
{
    /// <summary>
    /// Binary serialization narrows this value to 16 bits and throws for values above 65535.
    /// </summary>
    [JsonPropertyName("v")]
    public int ProtocolVersion { get; init; }

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("rp_id")]
    public string? RelyingPartyId { get; init; }

    [JsonPropertyName("rp_name")]
    public string? RelyingPartyName { get; init; }

    /// <summary>
    /// System.Text.Json writes byte array properties such as this one as base64 strings.
    /// </summary>
    [JsonPropertyName("user_handle")]
    public byte[]? UserHandle { get; init; }

    [JsonPropertyName("user_name")]
    public string? UserName { get; init; }

    [JsonPropertyName("user_display_name")]
    public string? UserDisplayName { get; init; }

    [JsonPropertyName("alg")]
    public int[]? Algorithms { get; init; }

    [JsonPropertyName("credential_ids")]
    public byte[][]? CredentialIds { get; init; }

    [JsonPropertyName("client_data_hash")]
    public byte[]? ClientDataHash { get; init; }

    /// <summary>
    /// PasskeyBinarySerializer writes and reads these four properties; when a binary request is
    /// parsed, TransactionId also supplies the Id.
    /// </summary>
    [JsonIgnore]
    public Guid TransactionId { get; init; }

    [JsonIgnore]
    public byte[]? EncodedRequest { get; init; }

    [JsonIgnore]
    public byte[]? RequestSignature { get; init; }

    [JsonIgnore]
    public byte[]? UserVerificationSignature { get; init; }
}
