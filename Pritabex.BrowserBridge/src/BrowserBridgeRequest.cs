using System.Text.Json.Serialization;

namespace Pritabex.BrowserBridge;

/// <summary>
/// A request from the browser extension.
/// </summary>
public sealed record BrowserBridgeRequest
{
    [JsonPropertyName("v")]
    public int ProtocolVersion { get; init; }

    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("page_url")]
    public string? PageUrl { get; init; }

    [JsonPropertyName("host")]
    public string? Host { get; init; }

    [JsonPropertyName("item_id")]
    public string? ItemId { get; init; }

    [JsonPropertyName("username")]
    public string? Username { get; init; }

    [JsonPropertyName("password")]
    public string? Password { get; init; }

    [JsonPropertyName("action")]
    public string? Action { get; init; }

    [JsonPropertyName("pending_id")]
    public string? PendingId { get; init; }
}
