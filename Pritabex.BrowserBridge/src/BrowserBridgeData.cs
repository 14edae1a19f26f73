using System.Text.Json.Serialization;

namespace Pritabex.BrowserBridge;

// What the app's pipe server puts in a response's Data; each is registered in BrowserBridgeJsonContext.

public sealed record BrowserLoginCandidate(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("username")] string Username);

public sealed record BrowserVaultLogin(
    [property: JsonPropertyName("item_id")] string ItemId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("url")] string? Url);

public sealed record BrowserLaunchLogin(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("should_submit")] bool ShouldSubmit);

public sealed record BrowserPendingLogin(
    [property: JsonPropertyName("pending_id")] string PendingId,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
