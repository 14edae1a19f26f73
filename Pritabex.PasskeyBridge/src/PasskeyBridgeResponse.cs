/*
 * Describes the outcome of a passkey operation: Ok chooses between a Result with credential and
 * signature data and an Error with a code and message.
 */
using System.Text.Json.Serialization;

namespace Pritabex.PasskeyBridge;

/// <summary>
/// Odgovor na passkey operaciju.
/// </summary>
public sealed record PasskeyBridgeResponse
{
    /// <summary>
    /// Defaults to PasskeyBridgeConstants.ProtocolVersion when not set.
    /// </summary>
    [JsonPropertyName("v")]
    public int ProtocolVersion { get; init; } = PasskeyBridgeConstants.ProtocolVersion;

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// PasskeyBinarySerializer requires a Result when this is true, and substitutes a default error
    /// when it is false and Error is null.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("result")]
    public PasskeyBridgeResult? Result { get; init; }

    [JsonPropertyName("error")]
    public PasskeyBridgeError? Error { get; init; }
}

public sealed record PasskeyBridgeResult
{
    [JsonPropertyName("credential_id")]
    public byte[]? CredentialId { get; init; }

    [JsonPropertyName("user_handle")]
    public byte[]? UserHandle { get; init; }

    [JsonPropertyName("user_name")]
    public string? UserName { get; init; }

    [JsonPropertyName("public_key_spki")]
    public byte[]? PublicKeySpki { get; init; }

    [JsonPropertyName("authenticator_data")]
    public byte[]? AuthenticatorData { get; init; }

    [JsonPropertyName("signature")]
    public byte[]? Signature { get; init; }
}

/// <summary>
/// In the binary frame, Code is limited to 128 UTF-8 bytes and Message to 2048.
/// </summary>
public sealed record PasskeyBridgeError(string Code, string Message);
