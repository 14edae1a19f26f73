using System.Text.Json.Serialization;

namespace Pritabex.BrowserBridge;

/// <summary>
/// The answer to a browser extension request. Data's runtime type must be registered in
/// BrowserBridgeJsonContext.
/// </summary>
public sealed record BrowserBridgeResponse
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("data")]
    public object? Data { get; init; }

    [JsonPropertyName("error")]
    public BrowserBridgeError? Error { get; init; }

    /// <summary>
    /// A failed answer; without a type it reads "error", as the host's own errors do.
    /// </summary>
    public static BrowserBridgeResponse Failure(string? id, string code, string message, string? type = null) =>
        new() { Id = id, Ok = false, Type = type ?? "error", Error = new BrowserBridgeError(code, message) };
}

public sealed record BrowserBridgeError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// The native host alone knows only that it runs; the app fills in the vault state.
/// </summary>
public sealed record BrowserBridgeStatus(
    [property: JsonPropertyName("app_available")] bool AppAvailable = false,
    [property: JsonPropertyName("vault_unlocked")] bool VaultUnlocked = false,
    [property: JsonPropertyName("account")] string? Account = null,
    [property: JsonPropertyName("app")] string App = "Pritabex",
    [property: JsonPropertyName("name")] string Name = "Pritabex Browser Integration",
    [property: JsonPropertyName("version")] string Version = "0.2.0",
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string>? Capabilities = null);
